/*
 * Shows a read-only reference of the command-line switches. The constructor fills three item
 * lists: action switches, scope and option switches, and sample command lines. The first two pair
 * each flag with a localized description through a private record, and the Close button and Escape
 * both close the window.
 */
using System.Windows;
using RapidEE.Helpers;

namespace RapidEE.Views.Dialogs;

/// <summary>
/// A modal Command Line Help dialog.
/// </summary>
public partial class CommandLineHelpDialog : FluentDialogBase
{
    public CommandLineHelpDialog()
    {
        InitializeComponent();

        // Descriptions are fetched once, at construction, in the language active at that moment.
        actionOptions.ItemsSource = new[]
        {
            new HelpOption("-S", LocalizationHelper.GetString("CommandLineHelpSet")),
            new HelpOption("-A", LocalizationHelper.GetString("CommandLineHelpAppend")),
            new HelpOption("-I", LocalizationHelper.GetString("CommandLineHelpInsert")),
            new HelpOption("-R", LocalizationHelper.GetString("CommandLineHelpRemove")),
            new HelpOption("-D", LocalizationHelper.GetString("CommandLineHelpDelete")),
            new HelpOption("-C", LocalizationHelper.GetString("CommandLineHelpCleanup"))
        };
        scopeOptions.ItemsSource = new[]
        {
            new HelpOption("-M", LocalizationHelper.GetString("CommandLineHelpMachine")),
            new HelpOption("-U", LocalizationHelper.GetString("CommandLineHelpUser")),
            new HelpOption("-E", LocalizationHelper.GetString("CommandLineHelpExpand")),
            new HelpOption("-N", LocalizationHelper.GetString("CommandLineHelpString")),
            new HelpOption("-B", LocalizationHelper.GetString("CommandLineHelpBackup")),
            new HelpOption("-?", LocalizationHelper.GetString("CommandLineHelpShow"))
        };
        // Examples are plain strings that are not localized; the escaped quotes keep paths as a
        // single argument.
        examples.ItemsSource = new[]
        {
            "RapidEE.exe -S -M PATH \"C:\\MyApp\"",
            "RapidEE.exe -A -M PATH \"C:\\NewDir\"",
            "RapidEE.exe -R -M PATH \"C:\\OldDir\"",
            "RapidEE.exe -D -U MYVAR",
            "RapidEE.exe -B \"C:\\Backups\\env.reg\"",
            "RapidEE.exe -B -M \"C:\\Backups\\system.reg\""
        };
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Immutable pair of a switch and its localized text.
    /// </summary>
    private sealed record HelpOption(string Flag, string Description);
}
