namespace RapidEE.Services;

/// <summary>
/// Which tree a save covered.
/// </summary>
public enum HistoryScope
{
    System,
    User,
    Both
}
