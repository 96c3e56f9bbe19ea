namespace RapidEE.Views.Dialogs;

/// <summary>
/// Picks the confirmation dialog's icon and the look of its Yes button.
/// </summary>
public enum ConfirmationDialogKind
{
    Question,
    Warning,
    Destructive
}
