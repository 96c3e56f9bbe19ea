// Stand-in for the Windows.Win32.Foundation types that Microsoft.Windows.CsWin32 generates, which
// the package source here does not serve. Hand-written from the program's callers; the layouts
// match the Win32 definitions, so the P/Invoke declarations in PInvoke.cs work on Windows.

namespace Windows.Win32.Foundation;

public readonly struct BOOL
{
    public readonly int Value;

    public BOOL(int value) => Value = value;

    public static implicit operator bool(BOOL value) => value.Value != 0;

    public static implicit operator BOOL(bool value) => new(value ? 1 : 0);
}

public readonly struct HWND
{
    public readonly nint Value;

    public HWND(nint value) => Value = value;

    /// <summary>Sends or posts a message to every top-level window.</summary>
    public static readonly HWND HWND_BROADCAST = new(0xffff);

    public static explicit operator HWND(nint value) => new(value);
}

public readonly struct WPARAM
{
    public readonly nuint Value;

    public WPARAM(nuint value) => Value = value;

    public static implicit operator WPARAM(nuint value) => new(value);
}

public readonly struct LPARAM
{
    public readonly nint Value;

    public LPARAM(nint value) => Value = value;

    public static implicit operator LPARAM(nint value) => new(value);
}

public readonly unsafe struct PSID
{
    public readonly void* Value;

    public PSID(void* value) => Value = value;
}

public readonly unsafe struct HLOCAL
{
    public readonly void* Value;

    public HLOCAL(void* value) => Value = value;

    public static explicit operator HLOCAL(void* value) => new(value);
}

public struct LUID
{
    public uint LowPart;
    public int HighPart;
}

public enum WIN32_ERROR : uint
{
    NO_ERROR = 0,
}
