// Stand-in for the message, file-system and error-mode types that Microsoft.Windows.CsWin32
// generates, which the package source here does not serve. Values and layouts follow the Win32
// headers.

using System.Runtime.InteropServices;

namespace Windows.Win32.UI.WindowsAndMessaging
{
    [Flags]
    public enum SEND_MESSAGE_TIMEOUT_FLAGS : uint
    {
        SMTO_ABORTIFHUNG = 0x0002,
    }
}

namespace Windows.Win32.System.Diagnostics.Debug
{
    [Flags]
    public enum THREAD_ERROR_MODE : uint
    {
        SEM_FAILCRITICALERRORS = 0x0001,
    }
}

namespace Windows.Win32.Storage.FileSystem
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WIN32_FIND_DATAW
    {
        public uint dwFileAttributes;
        public global::System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
        public global::System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
        public global::System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
        public uint nFileSizeHigh;
        public uint nFileSizeLow;
        public uint dwReserved0;
        public uint dwReserved1;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string cFileName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
        public string cAlternateFileName;
    }
}
