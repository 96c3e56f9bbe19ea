// Stand-in for the Windows.Win32.Security types that Microsoft.Windows.CsWin32 generates, which the
// package source here does not serve. Values and layouts follow the Win32 headers.

using Windows.Win32.Foundation;

namespace Windows.Win32.Security;

[Flags]
public enum TOKEN_ACCESS_MASK : uint
{
    TOKEN_QUERY = 0x0008,
    TOKEN_ADJUST_PRIVILEGES = 0x0020,
}

[Flags]
public enum TOKEN_PRIVILEGES_ATTRIBUTES : uint
{
    SE_PRIVILEGE_ENABLED = 0x00000002,
}

public enum SID_NAME_USE
{
    SidTypeUser = 1,
}

public struct LUID_AND_ATTRIBUTES
{
    public LUID Luid;
    public TOKEN_PRIVILEGES_ATTRIBUTES Attributes;
}

/// <summary>
/// Holds room for one privilege, which is all the program adjusts at a time.
/// </summary>
public struct TOKEN_PRIVILEGES
{
    public uint PrivilegeCount;
    public PrivilegeArray Privileges;

    public struct PrivilegeArray
    {
        public LUID_AND_ATTRIBUTES e0;
    }
}
