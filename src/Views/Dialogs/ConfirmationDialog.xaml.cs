/*
 * Asks a yes/no or yes/no/cancel question in a styled window and reports the choice through
 * Result. The constructor sets the title and message and picks the icon, icon brush and Yes-button
 * look from the dialog kind via GetStyle. It presets Result to the value that closing without a
 * button stands for, then builds the buttons with AddButton. Each button writes its own result and
 * then closes the window, so callers read Result after ShowDialog returns.
 */
using System.Windows;
using RapidEE.Helpers;
using Wpf.Ui.Controls;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace RapidEE.Views.Dialogs;

/// <summary>
/// A modal confirmation dialog with a title bar icon that reflects its kind.
/// </summary>
public partial class ConfirmationDialog : FluentDialogBase
{
    /// <summary>
    /// Only the constructor's preset and the button handlers write this, so closing by Escape or
    /// the title bar leaves the preset.
    /// </summary>
    public MessageBoxResult Result { get; private set; }

    public ConfirmationDialog(string message, string title, MessageBoxButton buttons, ConfirmationDialogKind kind = ConfirmationDialogKind.Question)
    {
        InitializeComponent();
        Title = title;
        titleBar.Title = title;
        messageText.Text = message;

        var (symbol, brushKey, okayButtonAppearance) = GetStyle(kind);

        titleBarIcon.Symbol = symbol;
        // A resource reference rather than a fixed brush keeps the icon colour tied to the key, so
        // the colour follows theme changes while the dialog is open.
        titleBarIcon.SetResourceReference(IconElement.ForegroundProperty, brushKey);

        // Pressing Escape closes the dialog, mirroring the Cancel button;
        // defaults to Cancel for a YesNoCancel dialog and No for a YesNo dialog.
        Result = buttons switch
        {
            MessageBoxButton.YesNo => MessageBoxResult.No,
            _ => MessageBoxResult.Cancel
        };

        // Buttons are added left to right in this order. Any set other than YesNo or YesNoCancel,
        // such as OK, throws from the constructor before the window is ever shown.
        switch (buttons)
        {
            case MessageBoxButton.YesNo:
                // Yes is the default button, so Enter picks it, and it takes the kind's
                // appearance; for example, Danger for a Destructive prompt.
                AddButton(LocalizationHelper.GetString("DialogYes"), MessageBoxResult.Yes, okayButtonAppearance, isDefault: true);
                AddButton(LocalizationHelper.GetString("DialogNo"), MessageBoxResult.No, ControlAppearance.Secondary);
                break;
            case MessageBoxButton.YesNoCancel:
                AddButton(LocalizationHelper.GetString("DialogYes"), MessageBoxResult.Yes, okayButtonAppearance, isDefault: true);
                AddButton(LocalizationHelper.GetString("DialogNo"), MessageBoxResult.No, ControlAppearance.Secondary);
                AddButton(LocalizationHelper.GetString("DialogCancel"), MessageBoxResult.Cancel, ControlAppearance.Secondary);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(buttons), buttons, $"Unsupported confirmation button set: {buttons}.");
        }
    }

    /// <summary>
    /// An enum value outside the three defined kinds throws here instead of falling back to a
    /// style.
    /// </summary>
    private static (SymbolRegular symbol, string brushKey, ControlAppearance okayButtonAppearance) GetStyle(ConfirmationDialogKind kind) => kind switch
    {
        ConfirmationDialogKind.Question => (SymbolRegular.QuestionCircle48, "SystemAccentColorPrimaryBrush", ControlAppearance.Primary),
        ConfirmationDialogKind.Warning => (SymbolRegular.Warning48, "SystemFillColorCautionBrush", ControlAppearance.Caution),
        ConfirmationDialogKind.Destructive => (SymbolRegular.ErrorCircle48, "SystemFillColorCriticalBrush", ControlAppearance.Danger),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, $"Unknown confirmation dialog kind: {kind}.")
    };

    private void AddButton(string text, MessageBoxResult result, ControlAppearance appearance, bool isDefault = false)
    {
        var button = new Wpf.Ui.Controls.Button
        {
            Content = text,
            Appearance = appearance,
            IsDefault = isDefault,
            MinWidth = 88,
            Padding = new Thickness(16, 8, 16, 8),
            Margin = new Thickness(8, 0, 0, 0)
        };

        // Focus waits for Loaded, when the button is in the visual tree, so keyboard focus starts
        // on the default button.
        if (isDefault)
            button.Loaded += (_, _) => button.Focus();

        // The lambda captures this button's result, so each button reports its own value; Result
        // is set before Close so it is ready when ShowDialog returns.
        button.Click += (_, _) =>
        {
            Result = result;
            Close();
        };

        buttonPanel.Children.Add(button);
    }
}
