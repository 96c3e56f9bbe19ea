/*
 * Gives every derived dialog the same window setup: centred on its owner, kept off the taskbar,
 * with content drawn into the title bar over a Mica backdrop, and closed by Escape.
 */
using System.Windows;
using System.Windows.Input;
using Wpf.Ui.Controls;

namespace RapidEE.Views.Dialogs;

public abstract class FluentDialogBase : FluentWindow
{
    protected FluentDialogBase()
    {
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        ExtendsContentIntoTitleBar = true;
        WindowBackdropType = WindowBackdropType.Mica;

        KeyDown += OnEscapeKeyDown;
    }

    private void OnEscapeKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
            return;

        e.Handled = true;
        Close();
    }
}
