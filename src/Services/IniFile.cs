/*
 * Reads an INI file once, at construction, into an in-memory map of sections to key/value pairs,
 * and answers typed lookups from that map only. Parse fills the map through GetOrAddSection.
 * ReadInt and ReadBool go through ReadString with an empty fallback and return their own default
 * when the text does not convert. Section and key lookups ignore case, and a missing file leaves
 * the map empty, so every read returns its default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace RapidEE.Services;

/// <summary>
/// Minimal INI parser — used solely for migrating legacy settings.
/// </summary>
public sealed class IniFile
{
    private readonly Dictionary<string, Dictionary<string, string>> _data = new(StringComparer.OrdinalIgnoreCase);

    public IniFile(string path)
    {
        if (File.Exists(path))
            Parse(File.ReadAllLines(path));
    }

    private void Parse(string[] lines)
    {
        // Pairs that appear before any section header are stored under the empty section name.
        var currentSection = "";
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (string.IsNullOrEmpty(line) || line.StartsWith(';') || line.StartsWith('#'))
                continue;

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                currentSection = line[1..^1];
                GetOrAddSection(currentSection);
            }
            else
            {
                var pos = line.IndexOf('=');
                // pos > 0 skips lines with no '=' and lines whose key would be empty. Only the
                // first '=' splits, so 'a = b=c' gives key 'a' and value 'b=c'. A repeated key
                // overwrites the earlier value.
                if (pos > 0)
                {
                    var key = line[..pos].Trim();
                    var value = line[(pos + 1)..].Trim();
                    GetOrAddSection(currentSection)[key] = value;
                }
            }
        }
    }

    private Dictionary<string, string> GetOrAddSection(string section)
    {
        if (!_data.TryGetValue(section, out var dict))
            _data[section] = dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        return dict;
    }

    public string ReadString(string section, string key, string defaultValue)
    {
        return _data.TryGetValue(section, out var sec) && sec.TryGetValue(key, out var val)
            ? val
            : defaultValue;
    }

    public int ReadInt(string section, string key, int defaultValue)
    {
        return int.TryParse(ReadString(section, key, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var val) ? val : defaultValue;
    }

    public bool ReadBool(string section, string key, bool defaultValue)
    {
        var raw = ReadString(section, key, "");
        if (raw == "1" || raw.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
        if (raw == "0" || raw.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
        return defaultValue;
    }

    public List<string> GetKeys(string section)
    {
        return _data.TryGetValue(section, out var dict)
            ? dict.Keys.ToList()
            : [];
    }
}
