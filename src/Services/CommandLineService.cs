/*
 * Applies a single environment-variable edit or export, described by command-line switches, to the
 * user or machine registry Environment key. The public Process passes the real registry store, the
 * settings-change broadcast and the help dialog to an internal overload that takes them as
 * delegates. That overload parses the switches and then does one of three things: it exports the
 * chosen scopes through read-only stores, it deletes the value, or it builds a new value from the
 * stored one and writes it back. A broadcast follows every delete and write.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Win32;
using RapidEE.Models;
using RapidEE.Views.Dialogs;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Security;
using Windows.Win32.UI.WindowsAndMessaging;

namespace RapidEE.Services;

/// <summary>
/// Processes command-line arguments for system PATH editing.
/// </summary>
public static class CommandLineService
{
    /// <summary>
    /// Returns true if any command-line arguments are provided.
    /// </summary>
    public static bool HasActionParameters(string[] args) => args.Length > 0;

    /// <summary>
    /// Process command line arguments.
    /// Returns: 0 for success, 1 for general error, -1 if no arguments provided (should show GUI)
    /// </summary>
    public static int Process(string[] args) =>
        Process(args,
            OpenRegistryStore,
            NativeMethods.BroadcastEnvironmentChange,
            ShowHelp);

    /// <summary>
    /// Returns -1 when there are no arguments and 0 on success. Returns 1 when no name is given,
    /// when a store is null, or when anything throws. openStore takes (isMachine, writable).
    /// </summary>
    internal static int Process(
        string[] args,
        Func<bool, bool, ICommandLineEnvironmentStore?> openStore,
        Action broadcastEnvironmentChange,
        Action showHelp,
        Action<string, List<EnvironmentVariable>?, List<EnvironmentVariable>?>? export = null)
    {
        export ??= BackupService.ExportToReg;
        if (args.Length == 0)
        {
            return -1; // No arguments, show GUI
        }

        // Check for help first
        string firstArg = args[0];
        // Help counts only as the first argument; in any later position it is read as a name or
        // value.
        if (firstArg == "-?" || firstArg == "/?")
        {
            showHelp();
            return 0;
        }

        // Parse arguments
        bool isInsert = false;
        bool isAppend = false;
        bool isCleanup = false;
        RegistryValueKind? valueKind = null;
        bool isRemove = false;
        bool isDelete = false;
        bool isMachine = false;
        bool hasUserSwitch = false;
        bool hasMachineSwitch = false;
        bool isExport = false;
        string name = string.Empty;
        string value = string.Empty;

        // Switches match case-insensitively and may start with - or /. Other arguments fill name
        // first and then value, so when there are several, the last one becomes the value. When
        // both -U and -M are given, the later one decides isMachine.
        foreach (string arg in args)
        {
            string upperArg = arg.ToUpperInvariant();

            switch (upperArg)
            {
                case "-S" or "/S": // Silent mode
                    continue;
                case "-I" or "/I": // Insert (prepend)
                    isInsert = true;
                    continue;
                case "-A" or "/A": // Append
                    isAppend = true;
                    continue;
                case "-C" or "/C": // Cleanup
                    isCleanup = true;
                    continue;
                case "-E" or "/E": // Expand string (REG_EXPAND_SZ)
                    valueKind = RegistryValueKind.ExpandString;
                    continue;
                case "-N" or "/N": // Normal string (REG_SZ)
                    valueKind = RegistryValueKind.String;
                    continue;
                case "-R" or "/R": // Remove value
                    isRemove = true;
                    continue;
                case "-D" or "/D": // Delete variable
                    isDelete = true;
                    continue;
                case "-U" or "/U": // User variable
                    isMachine = false;
                    hasUserSwitch = true;
                    continue;
                case "-M" or "/M": // Machine variable
                    isMachine = true;
                    hasMachineSwitch = true;
                    continue;
                case "-B" or "/B": // Export to .reg file
                    isExport = true;
                    continue;
            }

            if (string.IsNullOrEmpty(name))
            {
                name = arg;
            }
            else
            {
                value = arg;
            }
        }

        // Validate: name is required
        if (string.IsNullOrEmpty(name))
        {
            return 1;
        }

        try
        {
            if (isExport)
            {
                // Giving neither or both of -U and -M exports both scopes; giving only one limits
                // the export to that scope.
                bool exportMachine = hasMachineSwitch || !hasUserSwitch;
                bool exportUser = hasUserSwitch || !hasMachineSwitch;
                using ICommandLineEnvironmentStore? machineStore = exportMachine ? openStore(true, false) : null;
                using ICommandLineEnvironmentStore? userStore = exportUser ? openStore(false, false) : null;
                // If a requested scope's key cannot be opened, the whole export fails rather than
                // exporting only the other scope.
                if (exportMachine && machineStore is null || exportUser && userStore is null)
                    return 1;
                export(name,
                    exportMachine ? ToVariables(machineStore!) : null,
                    exportUser ? ToVariables(userStore!) : null);
                return 0;
            }

            using ICommandLineEnvironmentStore? store = openStore(isMachine, true);
            // The result is code 1 whether the key is missing (a null store) or opening it throws,
            // because the catch below covers the open as well.
            if (store is null)
            {
                return 1;
            }

            if (isDelete)
            {
                // Deleting an absent value is not an error, so this path still returns 0 and
                // broadcasts.
                store.DeleteValue(name);
                broadcastEnvironmentChange();
                return 0;
            }

            string currentValue = store.GetValue(name);

            // -I and -A combine. Stored "C:\a" with value "C:\b" gives "C:\b;C:\a" after -I, then
            // "C:\a;C:\b;C:\a" after -A. An empty stored value leaves a trailing semicolon unless
            // -C drops the empty entry.
            if (isInsert)
            {
                value = $"{value};{currentValue}";
            }

            if (isAppend)
            {
                value = $"{currentValue};{value}";
            }

            // -R rebuilds the value from the stored one and replaces any -I or -A result. For
            // example, stored "C:\a;C:\b;c:\A" with value "C:\A" gives "C:\b".
            if (isRemove)
            {
                value = RemoveValue(currentValue, value);
            }

            // Runs last. It drops empty entries and case-insensitive duplicates, keeping the first
            // occurrence of each.
            if (isCleanup)
            {
                value = PathUtils.CleanupVariable(value);
            }

            // The kind is chosen in this order: -E or -N if given, then the kind already stored
            // under the name, then REG_SZ for a new value.
            RegistryValueKind newValueKind = valueKind ?? store.GetValueKind(name) ?? RegistryValueKind.String;
            store.SetValue(name, value, newValueKind);
            broadcastEnvironmentChange();
            return 0;
        }
        catch
        {
            return 1;
        }
    }

    private static ICommandLineEnvironmentStore? OpenRegistryStore(bool isMachine, bool writable)
    {
        // Machine variables live under HKLM's Session Manager Environment key and user variables
        // under HKCU\Environment; a missing key gives null.
        RegistryKey root = isMachine ? Registry.LocalMachine : Registry.CurrentUser;
        string subKeyPath = isMachine
            ? @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment"
            : "Environment";

        return root.OpenSubKey(subKeyPath, writable) is { } key
            ? new RegistryCommandLineEnvironmentStore(key)
            : null;
    }

    /// <summary>
    /// Each string value becomes a variable holding that one raw value. REG_EXPAND_SZ maps to
    /// ExpandString and anything else to String.
    /// </summary>
    private static List<EnvironmentVariable> ToVariables(ICommandLineEnvironmentStore store) =>
        store.GetValues()
            .Select(v => new EnvironmentVariable(
                v.Name,
                v.Kind == RegistryValueKind.ExpandString ? VariableType.ExpandString : VariableType.String,
                false,
                [v.Value]))
            .ToList();

    /// <summary>
    /// Entries come from PathUtils.SplitStrings, so a quoted entry keeps its quotes and only
    /// matches a value quoted the same way.
    /// </summary>
    private static string RemoveValue(string value, string toRemove) =>
        string.Join(";", PathUtils.SplitStrings(value)
            .Where(item => !item.Equals(toRemove, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Explicit shutdown mode stops WPF from shutting the application down on its own when the
    /// dialog closes.
    /// </summary>
    private static void ShowHelp()
    {
        // Show help dialog
        System.Windows.Application.Current.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
        CommandLineHelpDialog dialog = new();
        dialog.ShowDialog();
    }
}

/// <summary>
/// Owns the opened key and closes it on Dispose.
/// </summary>
internal sealed class RegistryCommandLineEnvironmentStore(RegistryKey key) : ICommandLineEnvironmentStore
{
    /// <summary>
    /// DoNotExpandEnvironmentNames keeps %NAME% references literal, so a read-modify-write
    /// preserves them. Non-string data reads as an empty string.
    /// </summary>
    public string GetValue(string name) =>
        key.GetValue(name, string.Empty, RegistryValueOptions.DoNotExpandEnvironmentNames) as string ?? string.Empty;

    /// <summary>
    /// Returns null when no value of that name exists (compared case-insensitively), so callers can
    /// fall back to a default kind.
    /// </summary>
    public RegistryValueKind? GetValueKind(string name) =>
        key.GetValueNames().Contains(name, StringComparer.OrdinalIgnoreCase)
            ? key.GetValueKind(name)
            : null;

    public IReadOnlyList<(string Name, string Value, RegistryValueKind Kind)> GetValues() =>
        [.. key.GetValueNames()
            .Select(name => (Name: name, Kind: key.GetValueKind(name)))
            .Where(v => v.Kind is RegistryValueKind.String or RegistryValueKind.ExpandString)
            .Select(v => (v.Name,
                key.GetValue(v.Name, string.Empty, RegistryValueOptions.DoNotExpandEnvironmentNames) as string
                    ?? string.Empty,
                v.Kind))];

    public void SetValue(string name, string value, RegistryValueKind kind) => key.SetValue(name, value, kind);

    public void DeleteValue(string name) => key.DeleteValue(name, false);

    public void Dispose() => key.Dispose();
}

internal static class NativeMethods
{
    private const int BroadcastTimeoutMs = 2000;
    private const uint WmSettingChange = 0x001A;

    /// <summary>
    /// Sends WM_SETTINGCHANGE with "Environment" to all top-level windows so that programs handling
    /// it reload their variables. fixed pins the string for the duration of the synchronous call.
    /// Hung windows are skipped, each window gets up to two seconds, and the result is ignored.
    /// </summary>
    public static unsafe void BroadcastEnvironmentChange()
    {
        fixed (char* environment = "Environment")
        {
            PInvoke.SendMessageTimeout(
                HWND.HWND_BROADCAST,
                WmSettingChange,
                (WPARAM)0,
                (LPARAM)(nint)environment,
                SEND_MESSAGE_TIMEOUT_FLAGS.SMTO_ABORTIFHUNG,
                BroadcastTimeoutMs);
        }
    }

    /// <summary>
    /// Enables the named privilege in the process token. If the token cannot be opened or the
    /// privilege name is unknown, it simply returns, and the result of the adjustment is not
    /// checked.
    /// </summary>
    public static unsafe void EnablePrivilege(string privilegeName)
    {
        if (!PInvoke.OpenProcessToken(
                PInvoke.GetCurrentProcess_SafeHandle(),
                TOKEN_ACCESS_MASK.TOKEN_QUERY | TOKEN_ACCESS_MASK.TOKEN_ADJUST_PRIVILEGES,
                out Microsoft.Win32.SafeHandles.SafeFileHandle tokenHandle))
        {
            return;
        }

        using (tokenHandle)
        {
            if (!PInvoke.LookupPrivilegeValue(null, privilegeName, out Windows.Win32.Foundation.LUID luid))
            {
                return;
            }

            TOKEN_PRIVILEGES tokenPrivileges = new()
            {
                PrivilegeCount = 1
            };
            tokenPrivileges.Privileges.e0 = new LUID_AND_ATTRIBUTES
            {
                Luid = luid,
                Attributes = TOKEN_PRIVILEGES_ATTRIBUTES.SE_PRIVILEGE_ENABLED
            };

            PInvoke.AdjustTokenPrivileges(tokenHandle, false, &tokenPrivileges, default, out _);
        }
    }
}
