using System;
using System.Runtime.InteropServices;

namespace JALVOTRO.Utility;
public static class SystemHelp
{
    /// <summary>
    /// Win32 native library loader; SetLastError keeps the error code for
    /// Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern IntPtr LoadLibrary(string lpFileName);
}
