namespace RapidEE.ViewModels;

/// <summary>
/// Actions the view model asks the window to carry out, because they need dialogs or the trees.
/// </summary>
public enum MainViewAction
{
    Save,
    Undo,
    Redo,
    Reload,
    AddVariable,
    BeginAddValueEdit,
    EditAsText,
    DeleteSelected
}
