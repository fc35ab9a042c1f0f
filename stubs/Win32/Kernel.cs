// Stand-in for the thread, process and library functions of Windows' kernel32.dll under Mono on
// Linux. A process's image is its program: this process's entry assembly, another's /proc/<pid>/exe.
// IEPort.dll and IEPort_x64.dll load as a module whose functions are managed (see IEPort); any other
// library loads with dlopen and dlsym.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Win32Stub
{
    internal static class Kernel
    {
        /// <summary>
        /// The module handle of IEPort; win32stub.c's FreeLibrary knows it too.
        /// </summary>
        internal static readonly IntPtr IEPortModule = new IntPtr(0x1E90);

        private const int RTLD_NOW = 2;

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string file, int mode);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlsym(IntPtr handle, string name);

        [DllImport("libc")]
        private static extern IntPtr readlink(string path, byte[] buffer, IntPtr size);

        /// <summary>
        /// The open process handles and their process ids.
        /// </summary>
        private static readonly Dictionary<IntPtr, int> Processes = new Dictionary<IntPtr, int>();
        private static int _nextHandle = 0x1000;

        internal static int GetCurrentThreadId()
        {
            return Thread.CurrentThread.ManagedThreadId;
        }

        internal static IntPtr OpenProcess(int processId)
        {
            if (processId != Process.GetCurrentProcess().Id && !Directory.Exists("/proc/" + processId))
            {
                return IntPtr.Zero;
            }
            lock (Processes)
            {
                IntPtr handle = (IntPtr)(_nextHandle += 4);
                Processes[handle] = processId;
                return handle;
            }
        }

        /// <summary>
        /// Writes the image path into the buffer and its length into size (characters, in: the
        /// buffer's capacity); fails when it does not fit.
        /// </summary>
        internal static bool QueryFullProcessImageName(IntPtr process, IntPtr buffer, IntPtr size)
        {
            int processId;
            lock (Processes)
            {
                if (!Processes.TryGetValue(process, out processId))
                {
                    return false;
                }
            }
            string path;
            Assembly entry = Assembly.GetEntryAssembly();
            if (processId == Process.GetCurrentProcess().Id && entry != null)
            {
                path = entry.Location;
            }
            else
            {
                byte[] bytes = new byte[4096];
                int length = (int)readlink("/proc/" + processId + "/exe", bytes, (IntPtr)bytes.Length);
                if (length <= 0)
                {
                    return false;
                }
                path = Encoding.UTF8.GetString(bytes, 0, length);
            }
            if (path.Length + 1 > Marshal.ReadInt32(size))
            {
                return false;
            }
            Marshal.Copy(path.ToCharArray(), 0, buffer, path.Length);
            Marshal.WriteInt16(buffer, path.Length * 2, 0);
            Marshal.WriteInt32(size, path.Length);
            return true;
        }

        internal static bool CloseHandle(IntPtr handle)
        {
            lock (Processes)
            {
                return Processes.Remove(handle);
            }
        }

        /// <summary>
        /// A file name without a folder is looked for in the program's folder first, as Windows
        /// does; backslashes separate folders.
        /// </summary>
        internal static IntPtr LoadLibrary(string fileName)
        {
            string file = fileName.Replace('\\', '/');
            string name = Path.GetFileName(file);
            if (string.Equals(name, "IEPort.dll", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "IEPort_x64.dll", StringComparison.OrdinalIgnoreCase))
            {
                return IEPortModule;
            }
            string local = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
            if (name == file && File.Exists(local))
            {
                file = local;
            }
            return dlopen(file, RTLD_NOW);
        }

        internal static IntPtr GetProcAddress(IntPtr module, string name)
        {
            return module == IEPortModule ? IEPort.GetProcAddress(name) : dlsym(module, name);
        }
    }
}
