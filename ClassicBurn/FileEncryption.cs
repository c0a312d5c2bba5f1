/*
 * Declares P/Invoke signatures for four stdcall functions of a native library, each taking
 * wide-string buffers and returning a bool; the two file functions take a source path, a
 * destination path and a password, in the order DecryptFilesWnd passes them.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace ClassicQuaneMex
{
    class FileEncryption
    {

        /// <summary>
        /// StringBuilder arguments go out as writable UTF-16 buffers; the explicit LPWStr
        /// marshaling fixes the character width whatever CharSet.Auto picks.
        /// </summary>
        [DllImport("DDTConfigMix.dll", 
            CharSet = System.Runtime.InteropServices.CharSet.Auto, 
            CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern bool LoadEncryptPassword([MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszPassword, [MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszPwdFile);


        [DllImport("DDTConfigMix.dll",
            CharSet = System.Runtime.InteropServices.CharSet.Auto,
            CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern bool SaveEncryptPassword([MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszPassword, [MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszPwdFile);

        /// <summary>
        /// The bool return is marshaled as a 4-byte Win32 BOOL, so any nonzero result reads as
        /// true.
        /// </summary>
        [DllImport("DDTConfigMix.dll",
            CharSet = System.Runtime.InteropServices.CharSet.Auto,
            CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern bool DecryptDriveFile([MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszSrc, [MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszdstFile,
               [MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszPassword);

        [DllImport("DDTConfigMix.dll",
            CharSet = System.Runtime.InteropServices.CharSet.Auto,
            CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern bool EncryptDriveFile([MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszSrc, [MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszdstFile,
            [MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszPassword);
    }
}
