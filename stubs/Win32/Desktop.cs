// Stand-in for Windows' user32.dll, kernel32.dll, gdi32.dll, oleacc.dll and the host's BotScript.dll
// under Mono on Linux: Install registers the managed implementation of each function with the C
// library libwin32stub.so, which exports those functions under their Windows names; the dllmap file
// UIRobotCore.dll.config points the DLL names of UIRobotCore's P/Invoke declarations at that library.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;

namespace Win32Stub
{
    /// <summary>
    /// The desktop of the WinForms windows that are open in this process, as Windows' DLLs show it.
    /// </summary>
    public static class Desktop
    {
        /// <summary>
        /// What BotScript.dll's IsStop answers: whether the host asks the running call to stop.
        /// </summary>
        public static Func<bool> IsStop = () => false;

        /// <summary>
        /// One export: the pointer-sized arguments as the C library received them, in an array.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr Export(IntPtr args);

        [DllImport("libwin32stub.so")]
        private static extern int win32stub_register(string name, Export implementation);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string file, int mode);

        /// <summary>
        /// Keeps the registered delegates alive as long as the C library may call them.
        /// </summary>
        private static readonly List<Export> Registered = new List<Export>();

        /// <summary>
        /// Registers every function; a second call does nothing. The WinForms windows may open
        /// before or after.
        /// </summary>
        public static void Install()
        {
            lock (Registered)
            {
                if (Registered.Count > 0)
                {
                    return;
                }
                // Loaded from the folder that the build put it in, the library answers to its bare
                // name wherever the assemblies run from (a test host runs shadow copies of them).
                string folder = Path.GetDirectoryName(new Uri(typeof(Desktop).Assembly.CodeBase).LocalPath);
                dlopen(Path.Combine(folder, "libwin32stub.so"), 0x102 /* RTLD_NOW | RTLD_GLOBAL */);

                Register("GetDesktopWindow", a => Windows.DesktopHandle);
                Register("FindWindowEx", a => Windows.FindWindowEx(a.Ptr(0), a.Ptr(1), a.Text(2), a.Text(3)));
                Register("GetWindow", a => Windows.GetWindow(a.Ptr(0), a.Int(1)));
                Register("GetParent", a => Windows.GetParent(a.Ptr(0)));
                Register("GetAncestor", a => Windows.GetAncestor(a.Ptr(0), a.Int(1)));
                Register("IsChild", a => Bool(Windows.IsChild(a.Ptr(0), a.Ptr(1))));
                Register("IsWindow", a => Bool(Windows.IsWindow(a.Ptr(0))));
                Register("IsWindowVisible", a => Bool(Windows.IsWindowVisible(a.Ptr(0))));
                Register("IsIconic", a => Bool(Windows.IsIconic(a.Ptr(0))));
                Register("IsZoomed", a => Bool(Windows.IsZoomed(a.Ptr(0))));
                Register("ShowWindow", a => Bool(Windows.ShowWindow(a.Ptr(0), a.Int(1))));
                Register("GetWindowText", a => (IntPtr)a.SetText(1, a.Int(2), Windows.GetWindowText(a.Ptr(0))));
                Register("GetClassName", a => (IntPtr)a.SetText(1, a.Int(2), Windows.GetClassName(a.Ptr(0))));
                Register("GetDlgCtrlID", a => (IntPtr)Windows.GetDlgCtrlID(a.Ptr(0)));
                Register("GetWindowLongPtr", a => Windows.GetWindowLongPtr(a.Ptr(0), a.Int(1)));
                Register("GetWindowRect", a => Bool(a.SetRect(1, Windows.GetWindowRect(a.Ptr(0)))));
                Register("GetClientRect", a => Bool(a.SetRect(1, Windows.GetClientRect(a.Ptr(0)))));
                Register("ScreenToClient", a => Bool(a.SetPoint(1, Windows.ScreenToClient(a.Ptr(0), a.GetPoint(1)))));
                Register("SetWindowPos", a => Bool(Windows.SetWindowPos(a.Ptr(0), a.Ptr(1), a.Int(2), a.Int(3), a.Int(4), a.Int(5), a.Int(6))));
                Register("GetForegroundWindow", a => Windows.GetForegroundWindow());
                Register("SetActiveWindow", a => Windows.SetActiveWindow(a.Ptr(0)));
                Register("WindowFromPhysicalPoint", a => Windows.WindowFromPoint(a.Point(0)));
                Register("GetWindowThreadProcessId", a => (IntPtr)Windows.GetWindowThreadProcessId(a.Ptr(0), a.Ptr(1)));
                Register("GetGUIThreadInfo", a => Bool(Windows.GetGUIThreadInfo(a.Int(0), a.Ptr(1))));
                Register("SendMessageTimeout", a => Windows.SendMessageTimeout(a.Ptr(0), a.Int(1), a.Ptr(2), a.Ptr(3), a.Int(5), a.Ptr(6)));
                Register("PostMessage", a => Bool(Windows.PostMessage(a.Ptr(0), a.Int(1), (IntPtr)a.Int(2), (IntPtr)a.Int(3))));
                Register("AttachThreadInput", a => Bool(true));

                Register("SendInput", a => (IntPtr)Input.SendInput(a.Int(0), a.Ptr(1), a.Int(2)));
                Register("mouse_event", a =>
                {
                    Input.MouseEvent(a.Int(0), a.Int(1), a.Int(2), a.Int(3));
                    return IntPtr.Zero;
                });
                Register("GetKeyboardState", a => Bool(Input.GetKeyboardState(a.Ptr(0))));
                Register("SetKeyboardState", a => Bool(Input.SetKeyboardState(a.Ptr(0))));
                Register("GetKeyState", a => (IntPtr)Input.GetKeyState(a.Int(0)));
                Register("MapVirtualKey", a => (IntPtr)Input.MapVirtualKey(a.Int(0), a.Int(1)));
                Register("VkKeyScan", a => (IntPtr)Input.VkKeyScan((char)a.Int(0)));
                Register("GetCursorPos", a => Bool(a.SetPoint(0, Input.GetCursorPos())));
                Register("GetCursorInfo", a => Bool(Input.GetCursorInfo(a.Ptr(0))));

                Register("GetCurrentThreadId", a => (IntPtr)Kernel.GetCurrentThreadId());
                Register("OpenProcess", a => Kernel.OpenProcess(a.Int(2)));
                Register("QueryFullProcessImageName", a => Bool(Kernel.QueryFullProcessImageName(a.Ptr(0), a.Ptr(2), a.Ptr(3))));
                Register("CloseHandle", a => Bool(Kernel.CloseHandle(a.Ptr(0))));
                Register("LoadLibrary", a => Kernel.LoadLibrary(a.Text(0)));
                Register("GetProcAddress", a => Kernel.GetProcAddress(a.Ptr(0), Marshal.PtrToStringAnsi(a.Ptr(1))));

                Register("GetWindowDC", a => Gdi.GetWindowDC(a.Ptr(0)));
                Register("ReleaseDC", a => Bool(Gdi.DeleteDC(a.Ptr(1))));
                Register("CreateCompatibleDC", a => Gdi.CreateCompatibleDC());
                Register("CreateCompatibleBitmap", a => Gdi.CreateCompatibleBitmap(a.Int(1), a.Int(2)));
                Register("SelectObject", a => Gdi.SelectObject(a.Ptr(0), a.Ptr(1)));
                Register("BitBlt", a => Bool(Gdi.BitBlt(a.Ptr(0), a.Int(1), a.Int(2), a.Int(3), a.Int(4), a.Ptr(5), a.Int(6), a.Int(7))));
                Register("DeleteDC", a => Bool(Gdi.DeleteDC(a.Ptr(0))));
                Register("DeleteObject", a => Bool(Gdi.DeleteObject(a.Ptr(0))));

                Register("AccessibleObjectFromWindow", a => (IntPtr)Accessible.AccessibleObjectFromWindow(a.Ptr(0), a.Int(1), a.Ptr(3)));
                Register("WindowFromAccessibleObject", a => (IntPtr)Accessible.WindowFromAccessibleObject(a.Ptr(0), a.Ptr(1)));
                Register("AccessibleObjectFromPoint", a => (IntPtr)Accessible.AccessibleObjectFromPoint(a.Point(0), a.Ptr(1), a.Ptr(2)));

                Register("IsStop", a => Bool(IsStop()));
            }
        }

        /// <summary>
        /// A function that throws fails as a Windows function does: it answers 0.
        /// </summary>
        private static void Register(string name, Func<Args, IntPtr> implementation)
        {
            Export export = args =>
            {
                try
                {
                    return implementation(new Args(args));
                }
                catch (Exception e)
                {
                    Trace.WriteLine("Win32Stub " + name + ": " + e);
                    return IntPtr.Zero;
                }
            };
            Registered.Add(export);
            if (win32stub_register(name, export) == 0)
            {
                throw new EntryPointNotFoundException(name);
            }
        }

        private static IntPtr Bool(bool value)
        {
            return (IntPtr)(value ? 1 : 0);
        }
    }

    /// <summary>
    /// The arguments of one call, each read from its pointer-sized slot as the Windows function
    /// declares it.
    /// </summary>
    internal struct Args
    {
        private readonly IntPtr _args;

        public Args(IntPtr args)
        {
            _args = args;
        }

        public IntPtr Ptr(int i)
        {
            return Marshal.ReadIntPtr(_args, i * IntPtr.Size);
        }

        public int Int(int i)
        {
            return unchecked((int)Ptr(i).ToInt64());
        }

        /// <summary>
        /// A UTF-16 string (the W functions), null for a null pointer.
        /// </summary>
        public string Text(int i)
        {
            return Ptr(i) == IntPtr.Zero ? null : Marshal.PtrToStringUni(Ptr(i));
        }

        /// <summary>
        /// A POINT passed by value: x in the low half of the slot, y in the high half.
        /// </summary>
        public Point Point(int i)
        {
            long value = Ptr(i).ToInt64();
            return new Point(unchecked((int)value), (int)(value >> 32));
        }

        public Point GetPoint(int i)
        {
            return new Point(Marshal.ReadInt32(Ptr(i)), Marshal.ReadInt32(Ptr(i), 4));
        }

        public bool SetPoint(int i, Point? point)
        {
            if (point == null || Ptr(i) == IntPtr.Zero)
            {
                return false;
            }
            Marshal.WriteInt32(Ptr(i), point.Value.X);
            Marshal.WriteInt32(Ptr(i), 4, point.Value.Y);
            return true;
        }

        public bool SetRect(int i, Rectangle? rect)
        {
            if (rect == null || Ptr(i) == IntPtr.Zero)
            {
                return false;
            }
            Marshal.WriteInt32(Ptr(i), rect.Value.Left);
            Marshal.WriteInt32(Ptr(i), 4, rect.Value.Top);
            Marshal.WriteInt32(Ptr(i), 8, rect.Value.Right);
            Marshal.WriteInt32(Ptr(i), 12, rect.Value.Bottom);
            return true;
        }

        /// <summary>
        /// Copies as much of the text as the buffer of max characters holds, with its terminating
        /// null, and gives the number of characters copied.
        /// </summary>
        public int SetText(int i, int max, string text)
        {
            if (Ptr(i) == IntPtr.Zero || max <= 0)
            {
                return 0;
            }
            char[] chars = (text ?? "").ToCharArray(0, Math.Min((text ?? "").Length, max - 1));
            Marshal.Copy(chars, 0, Ptr(i), chars.Length);
            Marshal.WriteInt16(Ptr(i), chars.Length * 2, 0);
            return chars.Length;
        }
    }
}
