// Stand-in for the PInvoke native-methods library (User32, Kernel32, AdvApi32), which no registry
// serves: the members that the program calls, as real Win32 imports, and its Win32Exception.
using Microsoft.Win32.SafeHandles;
using System;
using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyVersion(ThisAssembly.AssemblyVersion)]
[assembly: AssemblyFileVersion(ThisAssembly.AssemblyFileVersion)]
[assembly: AssemblyInformationalVersion(ThisAssembly.AssemblyInformationalVersion)]

namespace PInvoke
{
    /// <summary>The last Win32 error of the calling thread, as an exception.</summary>
    public class Win32Exception : System.ComponentModel.Win32Exception
    {
        public Win32Exception() : base(Marshal.GetLastWin32Error())
        {
        }
    }

    public static class Kernel32
    {
        /// <summary>
        /// This stub's ACCESS_MASK names no rights, so callers must cast raw numbers to it. The
        /// library's ACCESS_MASK names the standard and generic rights.
        /// </summary>
        [Flags]
        public enum ACCESS_MASK : uint
        {
        }

        /// <summary>
        /// Only SecurityImpersonation is named here, while Win32 and the library also define the
        /// anonymous, identification and delegation levels.
        /// </summary>
        public enum SECURITY_IMPERSONATION_LEVEL
        {
            SecurityImpersonation = 2
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern SafeProcessHandle OpenProcess(ACCESS_MASK dwDesiredAccess, bool bInheritHandle, int dwProcessId);
    }

    public static class AdvApi32
    {
        /// <summary>
        /// Only TokenPrimary is named here, while the library also names TokenImpersonation (2).
        /// </summary>
        public enum TOKEN_TYPE
        {
            TokenPrimary = 1
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool OpenProcessToken(IntPtr processHandle, Kernel32.ACCESS_MASK desiredAccess, out SafeAccessTokenHandle tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool DuplicateTokenEx(SafeAccessTokenHandle hExistingToken, Kernel32.ACCESS_MASK dwDesiredAccess,
            IntPtr lpTokenAttributes, Kernel32.SECURITY_IMPERSONATION_LEVEL impersonationLevel, TOKEN_TYPE tokenType,
            out SafeAccessTokenHandle phNewToken);
    }

    public static class User32
    {
        /// <summary>
        /// Only SW_RESTORE is named here, while the library names every ShowWindow command.
        /// </summary>
        public enum WindowShowStyle
        {
            SW_RESTORE = 9
        }

        public enum SpecialWindowHandles
        {
            HWND_TOP = 0
        }

        [Flags]
        public enum SetWindowPosFlags : uint
        {
            SWP_NOMOVE = 0x0002,
            SWP_NOACTIVATE = 0x0010,
            SWP_SHOWWINDOW = 0x0040
        }

        public enum WindowLongIndexFlags
        {
            GWL_STYLE = -16
        }

        [Flags]
        public enum SetWindowLongFlags : uint
        {
            WS_THICKFRAME = 0x00040000
        }

        [DllImport("user32.dll")]
        public static extern IntPtr GetShellWindow();

        [DllImport("user32.dll", SetLastError = true)]
        public static extern int GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, WindowShowStyle nCmdShow);

        [DllImport("user32.dll")]
        public static extern int GetDpiForWindow(IntPtr hwnd);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongW", SetLastError = true)]
        public static extern int GetWindowLong(IntPtr hWnd, WindowLongIndexFlags nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongW", SetLastError = true)]
        public static extern int SetWindowLong(IntPtr hWnd, WindowLongIndexFlags nIndex, SetWindowLongFlags dwNewLong);

        public static bool SetWindowPos(IntPtr hWnd, SpecialWindowHandles hWndInsertAfter, int x, int y, int cx, int cy, SetWindowPosFlags uFlags)
            => SetWindowPos(hWnd, (IntPtr)(int)hWndInsertAfter, x, y, cx, cy, uFlags);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, SetWindowPosFlags uFlags);
    }
}
