namespace RapidEE.Services;

/// <summary>
/// Records which variable and optional value index are currently selected in the tree.
/// </summary>
/// <param name="VariableName">Name of the selected variable, or null.</param>
/// <param name="ValueIndex">Zero-based index of the selected value, or null when only the variable is selected.</param>
public sealed record TreeSelection(string? VariableName, int? ValueIndex)
{
    /// <summary>
    /// Records compare by value, so any (null, null) selection equals None.
    /// </summary>
    public static readonly TreeSelection None = new(null, null);
}
