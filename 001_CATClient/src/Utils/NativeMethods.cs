using System;
using System.Runtime.InteropServices;

namespace PrinoVan.Utils
{
    internal static class NativeMethods
    {
        [DllImport("shell32.dll", SetLastError = true)]
        internal static extern void SetCurrentProcessExplicitAppUserModelID(
            [MarshalAs(UnmanagedType.LPWStr)] string AppID);

        /// <returns>0 on success, else a Windows error code</returns>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int RegRenameKey(IntPtr hKey, string lpSubKeyName, string lpNewKeyName);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = false)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        internal static extern string SHGetKnownFolderPath(
            [MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken);
    }
}
