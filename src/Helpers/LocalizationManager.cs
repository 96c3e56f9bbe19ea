namespace RapidEE.Helpers;

/// <summary>
/// Tells views that build texts in code to rebuild them after a language switch.
/// </summary>
public static class LocalizationManager
{
    public static event EventHandler? CultureChanged;

    internal static void RaiseCultureChanged() => CultureChanged?.Invoke(null, EventArgs.Empty);
}
