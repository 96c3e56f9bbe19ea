namespace RapidEE.Services;

/// <summary>
/// Source of the settings and exclusion flags written by older versions, read once for migration.
/// </summary>
public interface ILegacySettingsReader
{
    IReadOnlyDictionary<string, object> ReadValues();

    IReadOnlyDictionary<string, object> ReadExclusions();
}
