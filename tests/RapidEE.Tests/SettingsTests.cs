/*
 * Checks SettingsService loading and saving against a throwaway folder. The tests cover a JSON
 * round trip, rejection of another schema version, migration from an INI file beside the program,
 * INI parsing rules, and import from a legacy reader when neither file exists. Each test instance
 * creates its own temp folder, and Dispose deletes it along with everything written there.
 */
using System.Reflection;
using RapidEE.Services;

namespace RapidEE.Tests;

public sealed class SettingsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    private string SettingsPath => Path.Combine(_folder, "settings.json");

    private string ExePath => Path.Combine(_folder, "app.exe");

    /// <summary>
    /// Without a legacy reader, one with no values and no exclusions is used.
    /// </summary>
    private SettingsService Create(ILegacySettingsReader? legacy = null) =>
        new(new SettingsPathProvider(SettingsPath), legacy ?? new LegacyValues([], []));

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void SaveThenLoadRoundTripsEverySettingAndTheExclusions()
    {
        var saved = Create();
        saved.Load(ExePath);
        saved.OnExitConfirmation = false;
        saved.OnDeleteConfirmation = false;
        saved.CheckForUpdates = false;
        saved.ShowInformation = false;
        saved.ShowReadonly = false;
        saved.HorizontalMainMenu = true;
        saved.Skin = "Dark";
        saved.Language = "Russian";
        (saved.Left, saved.Top, saved.Width, saved.Height) = (10, 20, 800, 600);
        saved.IsMaximized = true;
        saved.Id = 42;
        saved.Exclusions.SetBehavior("PATHEXT", isSplit: false, isCheck: true);
        saved.Exclusions.SetBehavior("TEMP", isSplit: true, isCheck: false);
        // The loaded instance is new, so every asserted value must come back from the saved file.
        saved.Save();

        var loaded = Create();
        loaded.Load(ExePath);

        Assert.Null(loaded.LastLoadError);
        Assert.Equal(
            (false, false, false, false, false, true, "Dark", "Russian", 10, 20, 800, 600, true, 42),
            (loaded.OnExitConfirmation, loaded.OnDeleteConfirmation, loaded.CheckForUpdates, loaded.ShowInformation,
             loaded.ShowReadonly, loaded.HorizontalMainMenu, loaded.Skin, loaded.Language, loaded.Left, loaded.Top,
             loaded.Width, loaded.Height, loaded.IsMaximized, loaded.Id));
        // Exclusion names come back in order and are matched ignoring case.
        Assert.Equal(["PATHEXT", "TEMP"], loaded.Exclusions.GetKeys());
        Assert.False(loaded.Exclusions.IsSplit("pathext"));
        Assert.False(loaded.Exclusions.IsCheck("TEMP"));
    }

    [Fact]
    public void AnotherSchemaVersionFallsBackToDefaultsAndReportsTheError()
    {
        // A schemaVersion of 2 makes Load discard the whole file: skin stays Light instead of
        // Dark, and the exception is kept in LastLoadError.
        File.WriteAllText(SettingsPath, """{ "schemaVersion": 2, "skin": "Dark" }""");

        var settings = Create();
        settings.Load(ExePath);

        Assert.IsType<InvalidDataException>(settings.LastLoadError);
        Assert.Equal("Light", settings.Skin);
        Assert.True(settings.OnExitConfirmation);
    }

    [Fact]
    public void AnIniBesideTheProgramIsMigratedToJsonAndDeleted()
    {
        // The section name is read from the private constant through reflection, so the INI uses
        // whatever section the service reads.
        var section = (string)typeof(SettingsService)
            .GetField("INI_SECTION", BindingFlags.NonPublic | BindingFlags.Static)!.GetRawConstantValue()!;
        var ini = Path.ChangeExtension(ExePath, ".ini");
        // PATH=3 clears both exclusion flags and TEMP=2 clears only check. The skin Sepia is not
        // kept, so Light results.
        File.WriteAllLines(ini,
        [
            $"[{section}]", "skin=Sepia", "language=Russian", "width=640", "onExitConfirmation=0",
            "[Exclusions]", "PATH=3", "TEMP=2",
        ]);

        var settings = Create();
        settings.Load(ExePath);

        Assert.Null(settings.LastLoadError);
        // After migration the INI is deleted and the JSON file is written.
        Assert.False(File.Exists(ini));
        Assert.True(File.Exists(SettingsPath));
        Assert.Equal(("Light", "Russian", 640, false), (settings.Skin, settings.Language, settings.Width, settings.OnExitConfirmation));
        Assert.False(settings.Exclusions.IsSplit("PATH") || settings.Exclusions.IsCheck("PATH"));
        Assert.True(settings.Exclusions.IsSplit("TEMP"));
        Assert.False(settings.Exclusions.IsCheck("TEMP"));
    }

    [Fact]
    public void IniFileParsingRules()
    {
        var path = Path.Combine(_folder, "rules.ini");
        File.WriteAllLines(path,
        [
            "top=1", "; comment", "# comment", "[Own]", "  key = first ", "key=second", "=nameless", "nokey",
            "flag=true", "off=0", "maybe=yes", "count=12x", "[ Spaced ]", "x=1",
        ]);

        var ini = new IniFile(path);

        // A key placed before any section is read with an empty section name.
        Assert.Equal("1", ini.ReadString("", "top", "-"));
        // Section and key names ignore case, spaces around the key and value are trimmed, and a
        // later duplicate key wins.
        Assert.Equal("second", ini.ReadString("own", "KEY", "-"));
        // Keys are listed in first-seen order without duplicates. An empty key and a line without
        // = are skipped.
        Assert.Equal(["key", "flag", "off", "maybe", "count"], ini.GetKeys("Own"));
        Assert.True(ini.ReadBool("Own", "flag", false));
        // The value 0 reads as false.
        Assert.False(ini.ReadBool("Own", "off", true));
        Assert.True(ini.ReadBool("Own", "maybe", true));
        // 12x is not an integer, so the default 7 comes back.
        Assert.Equal(7, ini.ReadInt("Own", "count", 7));
        // Section names keep their inner spaces: " Spaced " finds x, while Spaced finds nothing.
        Assert.Equal(1, ini.ReadInt(" Spaced ", "x", 0));
        Assert.Empty(ini.GetKeys("Spaced"));
    }

    [Fact]
    public void WithoutJsonOrIniTheLegacyValuesAndExclusionFlagsAreImported()
    {
        // Legacy values arrive as loose objects, including a non-numeric id. The exclusion flags
        // are integers, except one given as a string.
        var legacy = new LegacyValues(
            new() { ["skin"] = "Dark", ["showReadOnly"] = 0, ["height"] = 480, ["id"] = "not a number" },
            new() { ["PATH"] = 1, ["TEMP"] = 2, ["ODD"] = "3" });

        var settings = Create(legacy);
        settings.Load(ExePath);

        Assert.Equal(("Dark", false, 480), (settings.Skin, settings.ShowReadonly, settings.Height));
        // The unparseable id is not used, yet the loaded Id is nonzero.
        Assert.NotEqual(0, settings.Id);
        // Flag 1 clears split and keeps check; flag 2 does the reverse. ODD, whose flag is a
        // string, is not imported.
        Assert.False(settings.Exclusions.IsSplit("PATH"));
        Assert.True(settings.Exclusions.IsCheck("PATH"));
        Assert.True(settings.Exclusions.IsSplit("TEMP"));
        Assert.False(settings.Exclusions.IsCheck("TEMP"));
        Assert.False(settings.Exclusions.ContainsKey("ODD"));
        // Importing the legacy values also writes the JSON file.
        Assert.True(File.Exists(SettingsPath));
    }

    private sealed class LegacyValues(Dictionary<string, object> values, Dictionary<string, object> exclusions) : ILegacySettingsReader
    {
        /// <summary>
        /// The copy ignores case, so a lookup finds showReadOnly whatever casing it asks with.
        /// </summary>
        public IReadOnlyDictionary<string, object> ReadValues() => new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase);

        public IReadOnlyDictionary<string, object> ReadExclusions() => exclusions;
    }
}
