/*
 * Maps environment variables to and from one registry key, chosen by a hive and a subkey path that
 * Rebind or LoadUserHive can change. LoadUserHive mounts another user's ntuser.dat under
 * HKEY_USERS and points the service at that user's Environment key. UnloadUserHive unmounts it
 * again, and Rebind, Dispose and any later LoadUserHive all call it first. Load turns each string
 * or expandable-string value into an EnvironmentVariable, with flags taken from the exclusion
 * service. Save writes variables back and then deletes text values that are no longer listed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using RapidEE.Models;
using Windows.Win32;

namespace RapidEE.Services;

/// <summary>
/// Reads and writes environment variables in the Windows registry.
/// </summary>
public class RegistryService : IRegistryService, IDisposable
{
    private RegistryHive _hive;
    private string _path;

    /// <summary>
    /// Non-null only while a hive mounted by LoadUserHive is loaded; it serves both as the name to
    /// unload and as the subkey prefix for paths inside that hive.
    /// </summary>
    protected string? LoadedHiveSid { get; set; }

    public RegistryService(RegistryHive hive, string path)
    {
        _hive = hive;
        _path = path;
    }

    /// <summary>Re-points the service at a different hive + path. Used to switch between System and User modes.</summary>
    public void Rebind(RegistryHive hive, string path)
    {
        UnloadUserHive();
        _hive = hive;
        _path = path;
    }

    public virtual bool LoadUserHive(string sid, string profileFolder)
    {
        // Any hive mounted earlier is unloaded before the new one is tried; if loading fails,
        // _hive and _path keep their previous values.
        UnloadUserHive();
        AdminHelper.EnableRestorePrivilege();

        using var hkUsers = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default);
        var ntuserDat = Path.Combine(profileFolder, "ntuser.dat");
        var result = PInvoke.RegLoadKey(hkUsers.Handle, sid, ntuserDat);
        // RegLoadKey returns a Win32 error code, where zero means success.
        if (result != 0)
            return false;

        LoadedHiveSid = sid;
        _hive = RegistryHive.Users;
        _path = sid + "\\Environment";
        return true;
    }

    public void UnloadUserHive()
    {
        if (LoadedHiveSid == null)
            return;

        using var hkUsers = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default);
        PInvoke.RegUnLoadKey(hkUsers.Handle, LoadedHiveSid);
        LoadedHiveSid = null;
    }

    public void Dispose()
    {
        UnloadUserHive();
        GC.SuppressFinalize(this);
    }

    public IReadOnlyDictionary<string, string> LoadUserShellFolders()
    {
        using var root = RegistryKey.OpenBaseKey(_hive, RegistryView.Default);
        // In the shown code LoadedHiveSid is set only together with a switch to HKEY_USERS, where
        // the mounted user's keys sit under the SID subkey.
        var prefix = LoadedHiveSid == null ? "" : LoadedHiveSid + "\\";

        using var shellFolders = root.OpenSubKey(
            prefix + @"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders",
            writable: false);

        // A missing key gives an empty map rather than null.
        if (shellFolders is null)
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in new[] { "AppData", "Local AppData" })
        {
            // DoNotExpandEnvironmentNames keeps tokens like %USERPROFILE% intact.
            if (shellFolders.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is string value)
                result[name] = value;
        }
        return result;
    }

    public List<EnvironmentVariable> Load(ExclusionService exclusions)
    {
        var variables = new List<EnvironmentVariable>();

        using var root = RegistryKey.OpenBaseKey(_hive, RegistryView.Default);
        using var key = root.OpenSubKey(_path);
        if (key is null) return variables;

        int loadOrder = 0;
        foreach (var name in key.GetValueNames())
        {
            // Only REG_SZ and REG_EXPAND_SZ values count as variables; DWORD and other kinds are
            // skipped here and are also left untouched by Save.
            var kind = key.GetValueKind(name);
            if (kind != RegistryValueKind.String && kind != RegistryValueKind.ExpandString)
                continue;

            var value = key.GetValue(name, "", RegistryValueOptions.DoNotExpandEnvironmentNames) as string ?? "";
            var type = kind == RegistryValueKind.ExpandString ? VariableType.ExpandString : VariableType.String;

            var variable = new EnvironmentVariable(name, type);

            var isSplit = exclusions.IsSplit(name);
            variable.SetCombinedValue(value, isSplit);
            variable.SetSpecialHandling(isSplit, exclusions.IsCheck(name));
            variable.SetIsExcluded(exclusions.ContainsKey(name));
            variable.LoadOrder = loadOrder++; // captured before the sort below

            variables.Add(variable);
        }

        // The list is returned sorted by name, ignoring case, while LoadOrder keeps each value's
        // position in the registry enumeration.
        variables.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return variables;
    }

    public void Save(IEnumerable<EnvironmentVariable> variables)
    {
        using var root = RegistryKey.OpenBaseKey(_hive, RegistryView.Default);
        using var key = root.OpenSubKey(_path, writable: true);
        // If the key cannot be opened for writing, nothing is written or deleted and no error is
        // raised.
        if (key is null) return;

        // A value whose registry type is not a text kind (e.g. DWORD) is not
        // returned by GetRemovedTextValueNames, so it survives.
        var existingValues = key.GetValueNames()
            .Select(name => (Name: name, Kind: key.GetValueKind(name)))
            .ToList();

        // Names kept in this pass, read-only ones included though they are not written; existing
        // text values not in this set are deleted afterwards.
        var newNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var variable in variables)
        {
            newNames.Add(variable.Name);
            if (variable.IsReadOnly) continue;

            var combined = variable.GetCombinedValue();
            var registryKind = variable.GetRegistryKind();

            key.SetValue(variable.Name, combined, registryKind);
        }

        // Deletion runs after all writes. Example: the key holds Path (expandable string), TEMP
        // (string) and Flag (DWORD), and only Path is passed in. Path is rewritten, TEMP is
        // deleted and Flag stays.
        foreach (var name in GetRemovedTextValueNames(existingValues, newNames))
            key.DeleteValue(name, throwOnMissingValue: false);
    }

    internal static List<string> GetRemovedTextValueNames(
        IEnumerable<(string Name, RegistryValueKind Kind)> existingValues,
        IEnumerable<string> newNames)
    {
        // Name matching ignores case, like registry value names, so 'path' in the new list keeps
        // an existing 'Path'.
        var newNameSet = new HashSet<string>(newNames, StringComparer.OrdinalIgnoreCase);

        return existingValues
            .Where(value => IsEnvironmentTextKind(value.Kind))
            .Where(value => !newNameSet.Contains(value.Name))
            .Select(value => value.Name)
            .ToList();
    }

    private static bool IsEnvironmentTextKind(RegistryValueKind kind) =>
        kind is RegistryValueKind.String or RegistryValueKind.ExpandString;
}
