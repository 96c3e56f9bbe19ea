using System.Globalization;
using RapidEE.Resources;
using WPFLocalizeExtension.Engine;

namespace RapidEE.Helpers;

/// <summary>
/// Looks up the program's texts in the current UI language and switches that language.
/// </summary>
public static class LocalizationHelper
{
    /// <summary>
    /// The names are what the Settings dialog lists and what settings store. The first entry is the
    /// fallback for a name not listed here.
    /// </summary>
    private static readonly (string Name, string Culture)[] Languages = [("English", "en"), ("Russian", "ru")];

    public static IReadOnlyList<string> AvailableLanguages { get; } = [.. Languages.Select(language => language.Name)];

    /// <summary>
    /// A key with no text gives the key itself, so a missing entry shows instead of crashing.
    /// </summary>
    public static string GetString(string key, params object[] args)
    {
        var text = Strings.ResourceManager.GetString(key, CultureInfo.CurrentUICulture);
        if (text is null)
        {
            return key;
        }
        return args.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, args);
    }

    /// <summary>
    /// Sets the UI culture of the current thread and of threads started later, and the culture the
    /// localize dictionary reports. CultureChanged is raised only when the culture really changed.
    /// </summary>
    public static void SetLanguage(string name)
    {
        var cultureName = Languages.FirstOrDefault(language => language.Name == name).Culture ?? Languages[0].Culture;
        var culture = CultureInfo.GetCultureInfo(cultureName);
        var changed = !culture.Equals(CultureInfo.CurrentUICulture);

        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        LocalizeDictionary.Instance.Culture = culture;

        if (changed)
        {
            LocalizationManager.RaiseCultureChanged();
        }
    }
}
