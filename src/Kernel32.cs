/*
 * Declares the kernel32.dll calls for the current thread id, for opening a process and reading its
 * executable path, and for loading a native library and looking up an export in it. It also
 * declares the one access right used with OpenProcess, whose handle is closed with CloseHandle.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace UIRobotCore
{
    /// <summary>
    /// Windows' kernel32.dll: threads, processes and libraries.
    /// </summary>
    public static class Kernel32
    {
        [DllImport("kernel32.dll")]
        public static extern int GetCurrentThreadId();

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr OpenProcess(AccessFlags dwDesiredAccess, bool bInheritHandle, int dwProcessId);

        /// <summary>
        /// Per Win32, lpdwSize holds the buffer capacity in characters on input and the length of
        /// the path on output.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool QueryFullProcessImageName(IntPtr hProcess, int dwFlags, StringBuilder lpExeName, ref uint lpdwSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// Ansi with ExactSpelling suits GetProcAddress, which takes only an ANSI export name and
        /// has no W variant.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);
    }

    /// <summary>
    /// The access rights of OpenProcess.
    /// </summary>
    [Flags]
    public enum AccessFlags : uint
    {
        PROCESS_QUERY_LIMITED_INFORMATION = 0x1000
    }
}
