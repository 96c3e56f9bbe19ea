/*
 * Shows an error as a message box with an OK button and an error icon, using the localized
 * TitleError string when no title is given.
 */
using RapidEE.Helpers;
using System.Windows;
using WpfMessageBox = System.Windows.MessageBox;

namespace RapidEE.Services;

public sealed class WpfDialogService : IDialogService
{
    public void ShowError(string message, string? title = null)
    {
        WpfMessageBox.Show(message,
            title ?? LocalizationHelper.GetString("TitleError"),
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }
}
