namespace RapidEE.Views.Controls;

/// <summary>
/// What an inline edit was started for.
/// </summary>
public enum InlineEditOrigin
{
    ExistingItem,
    NewVariableName,
    NewVariableFirstValue,
    NewValue
}
