/*
 * Shows the About window. Once the window has loaded, it fills the version label from a localized
 * format string with the running version, and joins a fixed credits list into one comma-separated
 * line. Clicking the link label opens the project site through the shell.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RapidEE.Helpers;

namespace RapidEE.Views.Dialogs;

/// <summary>
/// A modal About dialog.
/// </summary>
public partial class AboutDialog : FluentDialogBase
{
    public AboutDialog()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // AboutVersion is a format resource that takes the current version as its argument, so
        // each translation decides where the number appears.
        lblVersion.Text = LocalizationHelper.GetString("AboutVersion", AppVersion.Current);

        var credits = GetCredits();
        // Entries keep list order, so entries A and B read "A, B".
        txtCredits.Text = string.Join(", ", credits);
    }

    /// <summary>
    /// Builds a new list on each call; each entry pairs a name with a language, and the order here
    /// is the order shown.
    /// </summary>
    private static List<string> GetCredits()
    {
        return new List<string>
        {
            "Translator 1 (Japanese)",
            "Translator 2 (French)",
            "Translator 3 (Polish)",
            "Translator 4 (German)",
            "Translator 5 (French)",
            "Translator 6 (Italian)",
            "Translator 7 (Latvian)",
            "Translator 8 (Slovak)",
            "Translator 9 (German)",
            "Translator 10 (Greek)",
            "Translator 11 (Spanish)",
            "Translator 12 (Japanese)",
            "Translator 13 (Japanese)",
            "Translator 14 (Japanese)",
            "Translator 15 (Chinese)",
            "Translator 16 (Italian)",
            "Translator 17 (Chinese)",
            "Translator 18 (Dutch)",
            "Translator 19 (Swedish)",
            "Translator 20 (Korean)",
            "Translator 21 (Japanese)",
            "Translator 22 (Croatian)",
            "Translator 23 (Danish)",
            "Translator 24 (Dutch)",
            "Translator 25 (Brazilian Portuguese)",
            "Translator 26 (Finnish)",
            "Translator 27 (Spanish)",
            "Translator 28 (Greek)",
            "Translator 29 (Italian)",
            "Translator 30 (Norwegian)",
            "Translator 31 (Indonesian)",
            "Translator 32 (Romanian)",
            "Translator 33 (Hungarian)",
            "Translator 34 (Dutch)",
            "Translator 35 (Turkish)",
            "Translator 36 (Abkhazian)",
            "Translator 37 (Ukrainian)",
            "Translator 38 (Chinese)",
            "Translator 39 (Czech)",
            "Translator 40 (Arabic)",
            "Translator 41 (Italian)",
            "Translator 42 (Bulgarian)",
            "Translator 43 (Lithuanian)",
            "Translator 44 (Bulgarian)"
        };
    }

    private void LblUrl_Click(object sender, MouseButtonEventArgs e)
    {
        // UseShellExecute must be true to open a URL: without it, .NET tries to start the address
        // as an executable and throws, while with it the default browser opens the link.
        Process.Start(new ProcessStartInfo("https://envedit.example") { UseShellExecute = true });
    }
}
