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

    /// <summary>
    /// False where the library can't be loaded, also where there is no kernel32.
    /// </summary>
    public static bool TryLoadLibrary(string path)
    {
        try
        {
            return LoadLibrary(path) != IntPtr.Zero;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
    }
}
