namespace RapidEE.Services;

/// <summary>
/// Appends failures that are not shown to the user to error.log beside settings.json.
/// </summary>
internal static class AppLog
{
    private static readonly object Gate = new();

    /// <summary>
    /// Never throws: it is called from error paths, where a failing log must not add a new failure.
    /// </summary>
    public static void WriteException(string operation, Exception exception)
    {
        try
        {
            var folder = Path.GetDirectoryName(new SettingsPathProvider().SettingsPath);
            if (string.IsNullOrEmpty(folder))
            {
                return;
            }
            Directory.CreateDirectory(folder);
            var line = FormattableString.Invariant($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {operation}: {exception}{Environment.NewLine}");
            lock (Gate)
            {
                File.AppendAllText(Path.Combine(folder, "error.log"), line);
            }
        }
        catch
        {
        }
    }
}
