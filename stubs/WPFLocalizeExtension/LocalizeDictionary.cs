// Stand-in for WPFLocalizeExtension's LocalizeDictionary, which the package source here does not
// serve. Only what the program uses: the shared instance and its culture, which the program sets
// when the language changes and reads back to pick culture-specific links.

using System.Globalization;

namespace WPFLocalizeExtension.Engine;

public sealed class LocalizeDictionary
{
    public static LocalizeDictionary Instance { get; } = new();

    private LocalizeDictionary()
    {
    }

    public CultureInfo Culture { get; set; } = CultureInfo.CurrentUICulture;
}
