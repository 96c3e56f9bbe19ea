// Stand-in for the PInvoke class and FindCloseSafeHandle that Microsoft.Windows.CsWin32 generates,
// which the package source here does not serve. Hand-written declarations of exactly the Win32
// functions the program calls, in the overload shapes it calls them with. On Windows they call the
// real functions; on other systems they only compile.

using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Windows.Win32.Foundation;
using Windows.Win32.Security;
using Windows.Win32.Storage.FileSystem;
using Windows.Win32.System.Diagnostics.Debug;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Windows.Win32;

/// <summary>
/// A find handle from FindFirstFile, closed with FindClose.
/// </summary>
public sealed class FindCloseSafeHandle : SafeHandle
{
    public FindCloseSafeHandle()
        : base(-1, ownsHandle: true)
    {
    }

    public override bool IsInvalid => handle == -1 || handle == 0;

    protected override bool ReleaseHandle() => PInvoke.FindClose(handle);
}

public static unsafe class PInvoke
{
    private const string User32 = "user32.dll";
    private const string Kernel32 = "kernel32.dll";
    private const string Advapi32 = "advapi32.dll";

    [DllImport(User32, EntryPoint = "SendMessageTimeoutW", SetLastError = true)]
    private static extern nint SendMessageTimeout(HWND hWnd, uint Msg, WPARAM wParam, LPARAM lParam,
        SEND_MESSAGE_TIMEOUT_FLAGS fuFlags, uint uTimeout, nuint* lpdwResult);

    public static nint SendMessageTimeout(HWND hWnd, uint Msg, WPARAM wParam, LPARAM lParam,
        SEND_MESSAGE_TIMEOUT_FLAGS fuFlags, uint uTimeout)
        => SendMessageTimeout(hWnd, Msg, wParam, lParam, fuFlags, uTimeout, null);

    [DllImport(User32, EntryPoint = "PostMessageW", SetLastError = true)]
    public static extern BOOL PostMessage(HWND hWnd, uint Msg, WPARAM wParam, LPARAM lParam);

    [DllImport(User32, EntryPoint = "RegisterWindowMessageW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern uint RegisterWindowMessage(string lpString);

    [DllImport(User32, SetLastError = true)]
    public static extern BOOL AddClipboardFormatListener(HWND hwnd);

    [DllImport(User32, SetLastError = true)]
    public static extern BOOL RemoveClipboardFormatListener(HWND hwnd);

    [DllImport(Kernel32)]
    private static extern nint GetCurrentProcess();

    /// <summary>
    /// The pseudo handle needs no closing, so the safe handle does not own it.
    /// </summary>
    public static SafeFileHandle GetCurrentProcess_SafeHandle() => new(GetCurrentProcess(), ownsHandle: false);

    [DllImport(Advapi32, SetLastError = true)]
    public static extern BOOL OpenProcessToken(SafeHandle ProcessHandle, TOKEN_ACCESS_MASK DesiredAccess,
        out SafeFileHandle TokenHandle);

    [DllImport(Advapi32, EntryPoint = "LookupPrivilegeValueW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern BOOL LookupPrivilegeValue(string? lpSystemName, string lpName, out LUID lpLuid);

    [DllImport(Advapi32, EntryPoint = "AdjustTokenPrivileges", SetLastError = true)]
    private static extern BOOL AdjustTokenPrivilegesNative(SafeHandle TokenHandle, BOOL DisableAllPrivileges,
        TOKEN_PRIVILEGES* NewState, uint BufferLength, TOKEN_PRIVILEGES* PreviousState, uint* ReturnLength);

    /// <summary>
    /// The previous state is not asked for, so BufferLength may be 0.
    /// </summary>
    public static BOOL AdjustTokenPrivileges(SafeHandle TokenHandle, BOOL DisableAllPrivileges,
        TOKEN_PRIVILEGES* NewState, uint BufferLength, out uint ReturnLength)
    {
        uint returnLength = 0;
        BOOL result = AdjustTokenPrivilegesNative(TokenHandle, DisableAllPrivileges, NewState, BufferLength, null,
            &returnLength);
        ReturnLength = returnLength;
        return result;
    }

    [DllImport(Advapi32, EntryPoint = "ConvertStringSidToSidW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern BOOL ConvertStringSidToSid(string StringSid, out PSID Sid);

    [DllImport(Advapi32, EntryPoint = "LookupAccountSidW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern BOOL LookupAccountSid(string? lpSystemName, PSID Sid, char* Name, ref uint cchName,
        char* ReferencedDomainName, ref uint cchReferencedDomainName, out SID_NAME_USE peUse);

    /// <summary>
    /// Empty spans pass null buffers, which makes the call report the sizes it needs.
    /// </summary>
    public static BOOL LookupAccountSid(string? lpSystemName, PSID Sid, Span<char> Name, ref uint cchName,
        Span<char> ReferencedDomainName, ref uint cchReferencedDomainName, out SID_NAME_USE peUse)
    {
        fixed (char* name = Name)
        fixed (char* domain = ReferencedDomainName)
        {
            return LookupAccountSid(lpSystemName, Sid, name, ref cchName, domain, ref cchReferencedDomainName,
                out peUse);
        }
    }

    [DllImport(Kernel32, SetLastError = true)]
    public static extern HLOCAL LocalFree(HLOCAL hMem);

    [DllImport(Advapi32, EntryPoint = "RegLoadKeyW", CharSet = CharSet.Unicode)]
    public static extern WIN32_ERROR RegLoadKey(SafeHandle hKey, string lpSubKey, string lpFile);

    [DllImport(Advapi32, EntryPoint = "RegUnLoadKeyW", CharSet = CharSet.Unicode)]
    public static extern WIN32_ERROR RegUnLoadKey(SafeHandle hKey, string lpSubKey);

    [DllImport(Kernel32, EntryPoint = "GetShortPathNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetShortPathName(string lpszLongPath, char* lpszShortPath, uint cchBuffer);

    /// <summary>
    /// Returns the length written without the terminator, or the size needed when the span is too
    /// small, or 0 on failure.
    /// </summary>
    public static uint GetShortPathName(string lpszLongPath, Span<char> lpszShortPath)
    {
        fixed (char* buffer = lpszShortPath)
        {
            return GetShortPathName(lpszLongPath, buffer, (uint)lpszShortPath.Length);
        }
    }

    [DllImport(Kernel32, EntryPoint = "FindFirstFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern FindCloseSafeHandle FindFirstFile(string lpFileName, out WIN32_FIND_DATAW lpFindFileData);

    [DllImport(Kernel32, SetLastError = true)]
    internal static extern BOOL FindClose(nint hFindFile);

    [DllImport(Kernel32, SetLastError = true)]
    public static extern BOOL SetThreadErrorMode(THREAD_ERROR_MODE dwNewMode, out THREAD_ERROR_MODE lpOldMode);
}
