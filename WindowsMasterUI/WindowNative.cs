/*
 * Win32 imports: CreateProcessWithTokenW starts a process under a given token, and
 * SetForegroundWindow brings a window forward.
 */
namespace WindowsMasterUI;

using PInvoke;
using System;
using System.Runtime.InteropServices;

public static class WindowNative
{
    /// <summary>
    /// Only None is named, so other flag values must be given as numbers.
    /// </summary>
    [Flags]
    public enum LogonFlags
    {
        None = 0
    }

    [Flags]
    public enum CreationFlags
    {
        None = 0
    }

    /// <summary>
    /// With SetLastError set, Marshal.GetLastWin32Error explains a false result. STARTUPINFO.cb
    /// must hold the structure's size, as Win32 requires.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool CreateProcessWithTokenW(IntPtr hToken, LogonFlags dwLogonFlags,
        string lpApplicationName, string lpCommandLine, CreationFlags dwCreationFlags,
        IntPtr lpEnvironment, string lpCurrentDirectory,
        ref Kernel32.STARTUPINFO lpStartupInfo, out Kernel32.PROCESS_INFORMATION lpProcessInformation);

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(IntPtr hWnd);
}
