using System;
using System.Runtime.InteropServices;
using System.Text;

namespace QuaneMex.Windows.Interop
{
    /// <summary>
    /// The charset must stay Unicode to match the W call. The fixed sizes 260 and 80 are the
    /// shell's character buffers for the display name and the type name, so the struct size depends
    /// on them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    /// <summary>
    /// The Windows calls of the app: window activation and broadcast (user32), shell icons, names and types (shell32),
    /// the Windows folder (kernel32).
    /// </summary>
    public static class Win32
    {
        [Flags]
        public enum SHGFI : uint
        {
            SHGFI_ICON = 0x100,
            SHGFI_DISPLAYNAME = 0x200,
            SHGFI_TYPENAME = 0x400
        }

        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SendNotifyMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern int SHGetFileInfo(string pszPath, uint dwFileAttributes, out SHFILEINFO psfi, uint cbFileInfo, SHGFI uFlags);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern uint GetWindowsDirectory(StringBuilder lpBuffer, uint uSize);
    }
}
