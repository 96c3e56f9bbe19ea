using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;

namespace RapidEE.Services;

/// <summary>
/// Elevation checks and the privileges that loading another user's profile hive needs.
/// </summary>
internal static class AdminHelper
{
    public static bool IsAdmin()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// RegLoadKey and RegUnLoadKey need both the restore and the backup privilege.
    /// </summary>
    public static void EnableRestorePrivilege()
    {
        NativeMethods.EnablePrivilege("SeRestorePrivilege");
        NativeMethods.EnablePrivilege("SeBackupPrivilege");
    }

    /// <summary>
    /// Starts exePath elevated through the "runas" verb, with the owner window handle (0 for none)
    /// parenting the elevation prompt and any start error. No arguments are passed, since any
    /// argument would put the new instance into command-line mode. Returns false when the start was
    /// refused or cancelled.
    /// </summary>
    public static bool RunAsAdmin(string exePath, int ownerWindowHandle)
    {
        var startInfo = new ProcessStartInfo(exePath)
        {
            UseShellExecute = true,
            Verb = "runas",
            ErrorDialog = true,
            ErrorDialogParentHandle = ownerWindowHandle
        };
        try
        {
            Process.Start(startInfo)?.Dispose();
            return true;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }
}
