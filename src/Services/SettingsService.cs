/*
 * Holds the user's preferences in memory and keeps them in a JSON file whose path comes from
 * SettingsPathProvider. Load first resets every property to defaults and then applies the JSON
 * file if it exists. Otherwise it imports once from an INI file beside the executable or, failing
 * that, from the legacy registry reader, writes the result as JSON and then deletes the INI. Both
 * import sources feed ApplyImportedSettings through small read delegates, while JSON goes through
 * SettingsFileData and ApplyV1. Load does not throw for these failures; it records the exception
 * in LastLoadError instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using RapidEE.Models;

namespace RapidEE.Services;

/// <summary>
/// Persists user preferences to JSON with one-time migration from legacy INI and registry settings.
/// </summary>
public class SettingsService
{
    /// <summary>
    /// LoadFromJson accepts only a file with exactly this schemaVersion; any other or missing value
    /// resets to defaults and is reported through LastLoadError.
    /// </summary>
    internal const int CurrentSchemaVersion = 1;

    // Legacy registry paths
    private const string REG_KEY = @"Software\Rapid Environment Editor";
    private const string REG_KEY_VARS = @"Software\Rapid Environment Editor\Exclusions";

    // Legacy INI section names
    private const string INI_SECTION = "Rapid Environment Editor";
    private const string INI_SECTION_VARS = "Exclusions";

    // Legacy exclusion integer flags
    private const int DONT_SPLIT = 1;
    /// <summary>
    /// Bit flags in a legacy exclusion value, where a set bit turns a behaviour off: 3 clears both
    /// split and check, 2 clears only check, and 0 leaves both on.
    /// </summary>
    private const int DONT_CHECK = 2;

    private readonly SettingsPathProvider _pathProvider;
    private readonly ILegacySettingsReader _legacyReader;

    public SettingsService()
        : this(new SettingsPathProvider(), new LegacyRegistryReader())
    {
    }

    internal SettingsService(SettingsPathProvider pathProvider, ILegacySettingsReader? legacyReader = null)
    {
        _pathProvider = pathProvider;
        // If no reader is passed in, the real registry reader is used.
        _legacyReader = legacyReader ?? new LegacyRegistryReader();
    }

    // -----------------------------------------------------------------------
    // Public API
    // -----------------------------------------------------------------------

    /// <summary>Loads settings from JSON, migrating from INI or registry when the JSON file is absent.</summary>
    /// <param name="exePath">
    /// Path to the running executable used to locate the INI file during migration.
    /// Defaults to <c>Environment.ProcessPath</c> when null.
    /// </param>
    public virtual void Load(string? exePath = null)
    {
        LastLoadError = null;
        // Resetting first means no value from an earlier Load survives, including exclusions.
        ResetToDefaults();

        var path = _pathProvider.SettingsPath;
        if (File.Exists(path))
        {
            // Once the JSON file exists, the legacy sources are never consulted again.
            LoadFromJson(path);
            return;
        }

        if (exePath is null)
            exePath = Environment.ProcessPath ?? "";

        // The INI file is looked for beside the executable with the extension swapped, e.g.
        // C:\Tools\app.exe gives C:\Tools\app.ini.
        var iniPath = Path.ChangeExtension(exePath, ".ini");

        var migratedFromIni = false;

        try
        {
            if (File.Exists(iniPath))
            {
                // INI migration
                ImportFromIni(new IniFile(iniPath));
                migratedFromIni = true;
            }
            else
            {
                // Registry migration.
                ImportFromRegistry(_legacyReader);
            }
        }
        catch (Exception ex)
        {
            // A failed import discards any partly applied values and skips the save, so an INI
            // file stays in place and the migration is tried again on the next Load.
            ResetToDefaults();
            LastLoadError = ex;
            return;
        }

        try
        {
            Save();
        }
        catch (Exception ex)
        {
            // If the JSON cannot be written, the imported values stay in memory, and an INI source
            // file is kept so its data is not lost.
            LastLoadError = ex;
            return;
        }

        if (migratedFromIni)
        {
            try
            {
                // The INI file is removed only after the JSON has been saved, and the legacy
                // registry values are left in place. A failure here is recorded, but the imported
                // settings remain in effect.
                File.Delete(iniPath);
            }
            catch (Exception ex)
            {
                LastLoadError = ex;
            }
        }
    }

    /// <summary>Exception from the last load operation that fell back to defaults, or null if none occurred.</summary>
    public Exception? LastLoadError { get; private set; }

    public bool OnExitConfirmation { get; set; }
    public bool OnDeleteConfirmation { get; set; }
    public bool CheckForUpdates { get; set; } = true;
    public bool ShowInformation { get; set; } = true;
    public bool ShowReadonly { get; set; } = true;
    public bool HorizontalMainMenu { get; set; }
    public string Skin { get; set; } = "Light"; // Light | Dark | System
    public string Language { get; set; } = "English";
    public int Left { get; set; } = -1;
    public int Top { get; set; } = -1;
    public int Width { get; set; } = -1;
    public int Height { get; set; } = -1;
    public bool IsMaximized { get; set; }
    public int Id { get; set; }

    /// <summary>Saves the current settings to the JSON settings file.</summary>
    public virtual void Save()
    {
        var settingsPath = _pathProvider.SettingsPath;
        var directory = Path.GetDirectoryName(settingsPath);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        // Writing to a uniquely named temporary file and then moving it over the target leaves the
        // old settings file untouched if serialising or writing fails.
        var tempPath = settingsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var json = JsonSerializer.Serialize(CreateFileData(), JsonOptions);
            File.WriteAllText(tempPath, json);
            File.Move(tempPath, settingsPath, overwrite: true);
        }
        finally
        {
            // Runs whether or not the move happened. After a successful move the temp file no
            // longer exists, so this only cleans up after a failure, and the exception still
            // reaches the caller.
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
    }

    public ExclusionService Exclusions { get; private set; } = new ExclusionService();

    private void ResetToDefaults()
    {
        OnExitConfirmation = true;
        OnDeleteConfirmation = true;
        CheckForUpdates = true;
        ShowInformation = true;
        ShowReadonly = true;
        HorizontalMainMenu = false;
        Skin = "Light";
        Language = "English";
        Left = -1;
        Top = -1;
        Width = -1;
        Height = -1;
        IsMaximized = false;
        // Id is the current UTC time in whole seconds since the Unix epoch, so a fresh start gets
        // a new value unless one is loaded or imported.
        Id = (int)(DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds;
        Exclusions = new ExclusionService();
    }

    // -----------------------------------------------------------------------
    // JSON load + helpers
    // -----------------------------------------------------------------------

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private void LoadFromJson(string path)
    {
        try
        {
            var text = File.ReadAllText(path);
            var data = JsonSerializer.Deserialize<SettingsFileData>(text, JsonOptions);

            // A file containing only null deserialises to null, so it fails this check too and
            // falls into the catch below.
            if (data?.SchemaVersion == CurrentSchemaVersion)
                ApplyV1(data);
            else
                throw new InvalidDataException(FormattableString.Invariant($"Unsupported settings schemaVersion: {data?.SchemaVersion}"));
        }
        catch (Exception ex)
        {
            // Any read, parse or version error leaves pure defaults, discarding whatever ApplyV1
            // may already have set.
            ResetToDefaults();
            LastLoadError = ex;
        }
    }

    private void ApplyV1(SettingsFileData data)
    {
        // Each null field, meaning a property absent from the file, keeps the default set by
        // ResetToDefaults.
        OnExitConfirmation = data.OnExitConfirmation ?? OnExitConfirmation;
        OnDeleteConfirmation = data.OnDeleteConfirmation ?? OnDeleteConfirmation;
        CheckForUpdates = data.CheckForUpdates ?? CheckForUpdates;
        ShowInformation = data.ShowInformation ?? ShowInformation;
        ShowReadonly = data.ShowReadonly ?? ShowReadonly;
        HorizontalMainMenu = data.HorizontalMainMenu ?? HorizontalMainMenu;
        // Skin accepts only the three exact names; anything else, including a case variant such as
        // 'dark', keeps the current value.
        Skin = data.Skin is "Light" or "Dark" or "System" ? data.Skin : Skin;
        Language = string.IsNullOrEmpty(data.Language) ? Language : data.Language;
        Left = data.Left ?? Left;
        Top = data.Top ?? Top;
        Width = data.Width ?? Width;
        Height = data.Height ?? Height;
        IsMaximized = data.IsMaximized ?? IsMaximized;
        Id = data.Id ?? Id;

        if (data.Exclusions is null) return;
        // A missing flag in an exclusion entry counts as true, which matches CreateFileData
        // writing only entries where at least one flag is false.
        foreach (var entry in data.Exclusions)
            Exclusions.SetBehavior(entry.Key, entry.Value.IsSplit ?? true, entry.Value.IsCheck ?? true);
    }

    private SettingsFileData CreateFileData()
    {
        var data = new SettingsFileData
        {
            SchemaVersion = CurrentSchemaVersion,
            OnExitConfirmation = OnExitConfirmation,
            OnDeleteConfirmation = OnDeleteConfirmation,
            CheckForUpdates = CheckForUpdates,
            ShowInformation = ShowInformation,
            ShowReadonly = ShowReadonly,
            HorizontalMainMenu = HorizontalMainMenu,
            Skin = Skin,
            Language = Language,
            Left = Left,
            Top = Top,
            Width = Width,
            Height = Height,
            IsMaximized = IsMaximized,
            Id = Id
        };

        foreach (var key in Exclusions.GetKeys())
        {
            var entry = Exclusions.GetEntry(key);
            // Entries with both flags true are the default and are left out of the file; e.g.
            // split on and check off is written as isSplit true, isCheck false.
            if (entry.IsSplit && entry.IsCheck) continue;
            data.Exclusions[key] = new ExclusionFlagsData
            {
                IsSplit = entry.IsSplit,
                IsCheck = entry.IsCheck
            };
        }

        return data;
    }

    private void ImportFromIni(IniFile ini)
    {
        // INI exclusions are read as integers with a fallback of 0, so a non-numeric value keeps
        // both behaviours on.
        ApplyImportedSettings(
            (key, fallback) => ini.ReadInt(INI_SECTION, key, fallback),
            (key, fallback) => ini.ReadBool(INI_SECTION, key, fallback),
            (key, fallback) => ini.ReadString(INI_SECTION, key, fallback),
            ini.GetKeys(INI_SECTION_VARS)
                .Select(key => new KeyValuePair<string, object>(key, ini.ReadInt(INI_SECTION_VARS, key, 0))));
    }

    private void ImportFromRegistry(ILegacySettingsReader reader)
    {
        // The registry reader returns raw values; RegInt, RegBool and RegString accept only their
        // own types and use the fallback for anything else.
        var values = reader.ReadValues();

        ApplyImportedSettings(
            (key, fallback) => RegInt(values, key, fallback),
            (key, fallback) => RegBool(values, key, fallback),
            (key, fallback) => RegString(values, key, fallback),
            reader.ReadExclusions());
    }

    private void ApplyImportedSettings(
        Func<string, int, int> readInt,
        Func<string, bool, bool> readBool,
        Func<string, string, string> readString,
        IEnumerable<KeyValuePair<string, object>> exclusions)
    {
        // Every fallback is the current value, which Load has just reset, so a missing legacy
        // entry leaves the default.
        Id = readInt("id", Id);
        OnExitConfirmation = readBool("onExitConfirmation", OnExitConfirmation);
        OnDeleteConfirmation = readBool("onDeleteConfirmation", OnDeleteConfirmation);
        CheckForUpdates = readBool("checkForUpdates", CheckForUpdates);
        Left = readInt("left", Left);
        Top = readInt("top", Top);
        Width = readInt("width", Width);
        Height = readInt("height", Height);
        IsMaximized = readBool("isMaximized", IsMaximized);
        ShowInformation = readBool("showInformation", ShowInformation);
        ShowReadonly = readBool("showReadOnly", ShowReadonly);
        Skin = readString("skin", Skin);
        // An unknown skin name falls back to Light rather than to the previous value.
        if (Skin != "Light" && Skin != "Dark" && Skin != "System")
            Skin = "Light";
        // Language gets no check: an INI value is taken as written even when empty, while
        // RegString returns the fallback for an empty registry string.
        Language = readString("language", Language);

        foreach (var entry in exclusions)
        {
            // Only integer values are used; from the registry these are DWORD values, and anything
            // else is skipped.
            if (entry.Value is int flags)
                Exclusions.SetBehavior(entry.Key, (flags & DONT_SPLIT) == 0, (flags & DONT_CHECK) == 0);
        }
    }

    // -----------------------------------------------------------------------
    // Registry read helpers
    // -----------------------------------------------------------------------

    private static bool RegBool(IReadOnlyDictionary<string, object> values, string name, bool defaultValue)
    {
        try
        {
            if (!values.TryGetValue(name, out var val))
                return defaultValue;

            // An int is true when non-zero, e.g. 1 or 2; a bool is used as is; any other type
            // gives the default.
            return val is int i ? i != 0 : val is bool b ? b : defaultValue;
        }
        catch { return defaultValue; }
    }

    private static string RegString(IReadOnlyDictionary<string, object> values, string name, string defaultValue)
    {
        try
        {
            if (!values.TryGetValue(name, out var val))
                return defaultValue;

            // An empty string is treated like a missing value.
            return val is string s && !string.IsNullOrEmpty(s) ? s : defaultValue;
        }
        catch { return defaultValue; }
    }

    private static int RegInt(IReadOnlyDictionary<string, object> values, string name, int defaultValue)
    {
        try
        {
            if (!values.TryGetValue(name, out var val))
                return defaultValue;

            return val is int i ? i : defaultValue;
        }
        catch { return defaultValue; }
    }

    // -----------------------------------------------------------------------
    // Nested types
    // -----------------------------------------------------------------------

    private sealed class LegacyRegistryReader : ILegacySettingsReader
    {
        public IReadOnlyDictionary<string, object> ReadValues() => ReadKeyValues(REG_KEY);

        public IReadOnlyDictionary<string, object> ReadExclusions() => ReadKeyValues(REG_KEY_VARS);

        private static IReadOnlyDictionary<string, object> ReadKeyValues(string keyPath)
        {
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            // Values are read from the current user's hive; a missing key yields an empty map, so
            // the import keeps every default.
            using var key = Registry.CurrentUser.OpenSubKey(keyPath);
            if (key is null)
                return values;

            // GetValue returns DWORDs as int and strings as string, which are the types RegInt,
            // RegBool, RegString and the exclusion import test for.
            foreach (var name in key.GetValueNames())
                values[name] = key.GetValue(name);

            return values;
        }
    }

    /// <summary>
    /// All fields are nullable so that a property absent from the JSON can be told apart from false
    /// or zero.
    /// </summary>
    private sealed class SettingsFileData
    {
        public int? SchemaVersion { get; set; }
        public bool? OnExitConfirmation { get; set; }
        public bool? OnDeleteConfirmation { get; set; }
        public bool? CheckForUpdates { get; set; }
        public bool? ShowInformation { get; set; }
        public bool? ShowReadonly { get; set; }
        public bool? HorizontalMainMenu { get; set; }
        public string? Skin { get; set; }
        public string? Language { get; set; }
        public int? Left { get; set; }
        public int? Top { get; set; }
        public int? Width { get; set; }
        public int? Height { get; set; }
        public bool? IsMaximized { get; set; }
        public int? Id { get; set; }
        /// <summary>
        /// Initialised non-null so that CreateFileData can add to it directly.
        /// </summary>
        public Dictionary<string, ExclusionFlagsData> Exclusions { get; set; } = new(StringComparer.Ordinal);
    }

    private sealed class ExclusionFlagsData
    {
        public bool? IsSplit { get; set; }
        public bool? IsCheck { get; set; }
    }
}
