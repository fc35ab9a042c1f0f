// Stand-in for the window functions of Windows' user32.dll under Mono on Linux: the desktop window
// holds the top-level WinForms forms of this process in z-order, each holds its child controls in
// z-order (Controls[0] on top); a window's handle is its control's Handle. Controls are read and
// changed on their UI thread; what Windows keeps in its window records is read here while it is busy.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Win32Stub
{
    internal static class Windows
    {
        internal static readonly IntPtr DesktopHandle = new IntPtr(0x10010);

        private const int WM_NULL = 0x0000;
        private const int WM_NCHITTEST = 0x0084;
        private const int WM_CHAR = 0x0102;
        private const int WM_IME_CHAR = 0x0286;
        private const int WS_POPUP = unchecked((int)0x80000000);
        private const int WS_EX_TOPMOST = 0x00000008;

        /// <summary>
        /// A responsive UI thread answers a sent message after one switch to it; a shorter timeout
        /// is taken as this long.
        /// </summary>
        private const int MinimumWait = 100;

        private const BindingFlags Internal = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        private static readonly Type XplatUI = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI");
        private static readonly Type Msg = typeof(Control).Assembly.GetType("System.Windows.Forms.Msg");
        private static readonly MethodInfo XplatPostMessage = XplatUI.GetMethod("PostMessage", Internal, null, new[] { typeof(IntPtr), Msg, typeof(IntPtr), typeof(IntPtr) }, null);
        private static readonly MethodInfo XplatSendMessage = XplatUI.GetMethod("SendMessage", Internal, null, new[] { typeof(IntPtr), Msg, typeof(IntPtr), typeof(IntPtr) }, null);
        private static readonly MethodInfo XplatGetFocus = XplatUI.GetMethod("GetFocus", Internal);
        private static readonly FieldInfo CreatorThread = typeof(Control).GetField("creator_thread", Internal);
        private static readonly PropertyInfo CreateParamsProperty = typeof(Control).GetProperty("CreateParams", Internal);

        /// <summary>
        /// The top-level forms, the top one first.
        /// </summary>
        private static readonly List<Form> ZOrder = new List<Form>();

        internal static T OnUI<T>(Control c, Func<T> f)
        {
            return c.InvokeRequired ? (T)c.Invoke(f) : f();
        }

        /// <summary>
        /// What Windows answers from its own window records without the window's thread (class,
        /// text, styles, placement, parent, children): read on the UI thread when it answers at
        /// once, else here, so that a window whose thread is busy is still found as on Windows.
        /// </summary>
        internal static T Read<T>(Control c, Func<T> f)
        {
            if (!c.InvokeRequired)
            {
                return f();
            }
            IAsyncResult r = c.BeginInvoke(f);
            return r.AsyncWaitHandle.WaitOne(MinimumWait) ? (T)c.EndInvoke(r) : f();
        }

        internal static Control ControlOf(IntPtr hWnd)
        {
            if (hWnd == IntPtr.Zero || hWnd == DesktopHandle)
            {
                return null;
            }
            Control c = Control.FromHandle(hWnd);
            return c != null && c.IsHandleCreated && !c.IsDisposed ? c : null;
        }

        /// <summary>
        /// The open forms in z-order: topmost ones first, then the others; a form that has newly
        /// opened comes on top.
        /// </summary>
        internal static List<Control> TopLevels()
        {
            List<Form> open = Application.OpenForms.Cast<Form>().Where(f => f.IsHandleCreated && !f.IsDisposed && f.Parent == null).ToList();
            lock (ZOrder)
            {
                ZOrder.RemoveAll(f => !open.Contains(f));
                foreach (Form f in open.Where(f => !ZOrder.Contains(f)))
                {
                    ZOrder.Insert(0, f);
                }
                return ZOrder.OrderBy(f => f.TopMost ? 0 : 1).ToList<Control>();
            }
        }

        private static void MoveToTop(Control c)
        {
            Form form = Root(c) as Form;
            lock (ZOrder)
            {
                if (form != null && ZOrder.Remove(form))
                {
                    ZOrder.Insert(0, form);
                }
            }
        }

        internal static List<Control> Children(Control c)
        {
            return Read(c, () => c.Controls.Cast<Control>().Where(x => x.IsHandleCreated).ToList());
        }

        private static List<Control> ChildrenOf(IntPtr hWnd)
        {
            if (hWnd == DesktopHandle)
            {
                return TopLevels();
            }
            Control c = ControlOf(hWnd);
            return c == null ? new List<Control>() : Children(c);
        }

        private static List<Control> Siblings(Control c)
        {
            return c.Parent == null ? TopLevels() : Children(c.Parent);
        }

        private static Control Root(Control c)
        {
            while (c.Parent != null)
            {
                c = c.Parent;
            }
            return c;
        }

        private static IntPtr HandleOf(Control c)
        {
            return c == null ? IntPtr.Zero : c.Handle;
        }

        internal static Control Focused()
        {
            return ControlOf((IntPtr)XplatGetFocus.Invoke(null, null));
        }

        internal static int ThreadId(Control c)
        {
            Thread thread = CreatorThread.GetValue(c) as Thread;
            return thread == null ? 0 : thread.ManagedThreadId;
        }

        /// <summary>
        /// Children of hwndParent (the desktop for zero) after hwndChildAfter whose class and title
        /// equal the given ones, case-insensitively; a null class or title matches any.
        /// </summary>
        internal static IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string className, string title)
        {
            List<Control> children = ChildrenOf(hwndParent == IntPtr.Zero ? DesktopHandle : hwndParent);
            int start = hwndChildAfter == IntPtr.Zero ? 0 : children.FindIndex(c => c.Handle == hwndChildAfter) + 1;
            foreach (Control c in children.Skip(start))
            {
                if ((className == null || string.Equals(GetClassName(c.Handle), className, StringComparison.OrdinalIgnoreCase))
                    && (title == null || string.Equals(GetWindowText(c.Handle), title, StringComparison.OrdinalIgnoreCase)))
                {
                    return c.Handle;
                }
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// GW_HWNDNEXT (2), GW_OWNER (4), GW_CHILD (5) and GW_ENABLEDPOPUP (6: the first visible,
        /// enabled form that the form owns; as on Windows, the window itself when it owns none).
        /// </summary>
        internal static IntPtr GetWindow(IntPtr hWnd, int cmd)
        {
            Control c = ControlOf(hWnd);
            switch (cmd)
            {
                case 2:
                    if (c != null)
                    {
                        List<Control> siblings = Siblings(c);
                        int i = siblings.IndexOf(c);
                        return i >= 0 && i + 1 < siblings.Count ? siblings[i + 1].Handle : IntPtr.Zero;
                    }
                    break;
                case 4:
                    if (c is Form)
                    {
                        return HandleOf(OnUI(c, () => ((Form)c).Owner));
                    }
                    break;
                case 5:
                    return HandleOf(ChildrenOf(hWnd).FirstOrDefault());
                case 6:
                    IntPtr popup = c != null && c.Parent == null ? HandleOf(TopLevels().OfType<Form>().FirstOrDefault(f => OnUI(f, () => f.Owner == c && f.Visible && f.Enabled))) : IntPtr.Zero;
                    return popup != IntPtr.Zero || !IsWindow(hWnd) ? popup : hWnd;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// The parent of a child window; for a top-level popup, its owner.
        /// </summary>
        internal static IntPtr GetParent(IntPtr hWnd)
        {
            Control c = ControlOf(hWnd);
            if (c == null)
            {
                return IntPtr.Zero;
            }
            return Read(c, () =>
            {
                if (c.Parent != null)
                {
                    return c.Parent.Handle;
                }
                Form owner = c is Form ? ((Form)c).Owner : null;
                return owner != null && (CreateParamsOf(c).Style & WS_POPUP) != 0 ? owner.Handle : IntPtr.Zero;
            });
        }

        /// <summary>
        /// GA_PARENT (1), GA_ROOT (2) and GA_ROOTOWNER (3).
        /// </summary>
        internal static IntPtr GetAncestor(IntPtr hWnd, int flags)
        {
            Control c = ControlOf(hWnd);
            if (c == null)
            {
                return IntPtr.Zero;
            }
            if (flags == 1)
            {
                return c.Parent == null ? DesktopHandle : c.Parent.Handle;
            }
            IntPtr root = Root(c).Handle;
            for (IntPtr owner = root; flags == 3 && owner != IntPtr.Zero; owner = GetParent(root))
            {
                root = owner;
            }
            return root;
        }

        internal static bool IsChild(IntPtr hWndParent, IntPtr hWnd)
        {
            Control c = ControlOf(hWnd);
            for (c = c == null ? null : c.Parent; c != null; c = c.Parent)
            {
                if (c.Handle == hWndParent)
                {
                    return true;
                }
            }
            return false;
        }

        internal static bool IsWindow(IntPtr hWnd)
        {
            return hWnd == DesktopHandle || ControlOf(hWnd) != null;
        }

        internal static bool IsWindowVisible(IntPtr hWnd)
        {
            Control c = ControlOf(hWnd);
            return hWnd == DesktopHandle || (c != null && Read(c, () => c.Visible));
        }

        internal static bool IsIconic(IntPtr hWnd)
        {
            Form form = ControlOf(hWnd) as Form;
            return form != null && OnUI(form, () => form.WindowState == FormWindowState.Minimized);
        }

        internal static bool IsZoomed(IntPtr hWnd)
        {
            Form form = ControlOf(hWnd) as Form;
            return form != null && OnUI(form, () => form.WindowState == FormWindowState.Maximized);
        }

        /// <summary>
        /// SW_HIDE, SW_SHOW* and SW_RESTORE, SW_MINIMIZE, SW_MAXIMIZE; answers whether the window
        /// was visible.
        /// </summary>
        internal static bool ShowWindow(IntPtr hWnd, int cmdShow)
        {
            Control c = ControlOf(hWnd);
            if (c == null)
            {
                return false;
            }
            return OnUI(c, () =>
            {
                bool wasVisible = c.Visible;
                Form form = c as Form;
                if (form != null && (cmdShow == 1 || cmdShow == 9))
                {
                    form.WindowState = FormWindowState.Normal;
                }
                else if (form != null && (cmdShow == 2 || cmdShow == 6 || cmdShow == 7))
                {
                    form.WindowState = FormWindowState.Minimized;
                }
                else if (form != null && cmdShow == 3)
                {
                    form.WindowState = FormWindowState.Maximized;
                }
                c.Visible = cmdShow != 0;
                return wasVisible;
            });
        }

        /// <summary>
        /// The control's text; a list box, as Windows' list boxes, has none.
        /// </summary>
        internal static string GetWindowText(IntPtr hWnd)
        {
            Control c = ControlOf(hWnd);
            return c == null ? "" : Read(c, () => c is ListBox ? "" : c.Text);
        }

        /// <summary>
        /// The class that the control registered (CreateParams.ClassName); the desktop's is #32769.
        /// </summary>
        internal static string GetClassName(IntPtr hWnd)
        {
            Control c = ControlOf(hWnd);
            if (hWnd == DesktopHandle)
            {
                return "#32769";
            }
            return c == null ? "" : Read(c, () => CreateParamsOf(c).ClassName);
        }

        private static CreateParams CreateParamsOf(Control c)
        {
            return (CreateParams)CreateParamsProperty.GetValue(c, null);
        }

        /// <summary>
        /// WinForms gives each child window its handle as its id; a top-level window has none.
        /// </summary>
        internal static int GetDlgCtrlID(IntPtr hWnd)
        {
            Control c = ControlOf(hWnd);
            return c == null || c.Parent == null ? 0 : (int)hWnd;
        }

        /// <summary>
        /// GWL_EXSTYLE (-20).
        /// </summary>
        internal static IntPtr GetWindowLongPtr(IntPtr hWnd, int index)
        {
            Control c = ControlOf(hWnd);
            if (c == null || index != -20)
            {
                return IntPtr.Zero;
            }
            return Read(c, () => (IntPtr)(CreateParamsOf(c).ExStyle | (c is Form && ((Form)c).TopMost ? WS_EX_TOPMOST : 0)));
        }

        /// <summary>
        /// The window's screen rectangle; the desktop's is the screen.
        /// </summary>
        internal static Rectangle? GetWindowRect(IntPtr hWnd)
        {
            if (hWnd == DesktopHandle)
            {
                return Screen.PrimaryScreen.Bounds;
            }
            Control c = ControlOf(hWnd);
            if (c == null)
            {
                return null;
            }
            return Read(c, () => c.Parent == null ? c.Bounds : c.Parent.RectangleToScreen(c.Bounds));
        }

        /// <summary>
        /// The client area, at 0,0.
        /// </summary>
        internal static Rectangle? GetClientRect(IntPtr hWnd)
        {
            Control c = ControlOf(hWnd);
            return c == null ? (Rectangle?)null : OnUI(c, () => c.ClientRectangle);
        }

        internal static Point? ScreenToClient(IntPtr hWnd, Point point)
        {
            Control c = ControlOf(hWnd);
            if (c == null)
            {
                return null;
            }
            return OnUI(c, () => c.PointToClient(point));
        }

        /// <summary>
        /// Moves and sizes unless SWP_NOMOVE (2) or SWP_NOSIZE (1); unless SWP_NOZORDER (4),
        /// HWND_TOP (0) and HWND_TOPMOST (-1) raise the window, the latter making it topmost,
        /// HWND_NOTOPMOST (-2) makes it not topmost and HWND_BOTTOM (1) lowers it.
        /// </summary>
        internal static bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, int flags)
        {
            Control c = ControlOf(hWnd);
            if (c == null)
            {
                return false;
            }
            long after = hWndInsertAfter.ToInt64();
            OnUI(c, () =>
            {
                if ((flags & 2) == 0)
                {
                    c.Location = new Point(x, y);
                }
                if ((flags & 1) == 0)
                {
                    c.Size = new Size(cx, cy);
                }
                if ((flags & 4) == 0)
                {
                    if (after == 1)
                    {
                        c.SendToBack();
                    }
                    else if (after == -2 && c is Form)
                    {
                        ((Form)c).TopMost = false;
                    }
                    else if (after == 0 || after == -1)
                    {
                        if (after == -1 && c is Form)
                        {
                            ((Form)c).TopMost = true;
                        }
                        c.BringToFront();
                    }
                }
                return true;
            });
            if ((flags & 4) == 0 && (after == 0 || after == -1))
            {
                MoveToTop(c);
            }
            return true;
        }

        /// <summary>
        /// The top visible form.
        /// </summary>
        internal static IntPtr GetForegroundWindow()
        {
            return HandleOf(TopLevels().FirstOrDefault(f => OnUI(f, () => f.Visible)));
        }

        /// <summary>
        /// Activates the window's form and brings it on top; answers the window that was active.
        /// </summary>
        internal static IntPtr SetActiveWindow(IntPtr hWnd)
        {
            Control c = ControlOf(hWnd);
            IntPtr previous = GetForegroundWindow();
            if (c == null)
            {
                return IntPtr.Zero;
            }
            Form form = Root(c) as Form;
            if (form != null)
            {
                OnUI(form, () =>
                {
                    form.Activate();
                    return true;
                });
                MoveToTop(form);
            }
            return previous;
        }

        /// <summary>
        /// The deepest visible, enabled window at a screen point; the desktop where there is none.
        /// </summary>
        internal static IntPtr WindowFromPoint(Point point)
        {
            foreach (Control form in TopLevels())
            {
                IntPtr hWnd = OnUI(form, () => form.Visible && form.Enabled && form.Bounds.Contains(point) ? Deepest(form, point) : IntPtr.Zero);
                if (hWnd != IntPtr.Zero)
                {
                    return hWnd;
                }
            }
            return DesktopHandle;
        }

        private static IntPtr Deepest(Control c, Point point)
        {
            foreach (Control child in c.Controls)
            {
                if (child.IsHandleCreated && child.Visible && child.Enabled && c.RectangleToScreen(child.Bounds).Contains(point))
                {
                    return Deepest(child, point);
                }
            }
            return c.Handle;
        }

        /// <summary>
        /// The managed id of the thread that created the window, and this process's id.
        /// </summary>
        internal static int GetWindowThreadProcessId(IntPtr hWnd, IntPtr processId)
        {
            Control c = ControlOf(hWnd);
            if (c == null)
            {
                return 0;
            }
            if (processId != IntPtr.Zero)
            {
                Marshal.WriteInt32(processId, Process.GetCurrentProcess().Id);
            }
            return ThreadId(c);
        }

        /// <summary>
        /// The active window and the focused control of a thread (0: the foreground thread).
        /// </summary>
        internal static bool GetGUIThreadInfo(int threadId, IntPtr info)
        {
            List<Control> forms = TopLevels().Where(f => threadId == 0 || ThreadId(f) == threadId).ToList();
            if (forms.Count == 0)
            {
                return false;
            }
            Control focus = Focused();
            if (focus != null && !forms.Contains(Root(focus)))
            {
                focus = null;
            }
            Control active = focus != null ? Root(focus) : forms.FirstOrDefault(f => OnUI(f, () => f.Visible)) ?? forms[0];
            Marshal.WriteIntPtr(info, 8, active.Handle);
            Marshal.WriteIntPtr(info, 8 + IntPtr.Size, HandleOf(focus));
            return true;
        }

        /// <summary>
        /// Sends the message to the window's UI thread and answers nonzero if that thread has
        /// processed it within the timeout. WM_NULL answers 0, WM_NCHITTEST the hit-test code of
        /// the screen point in lParam; others go to the control. The result's low DWORD is what
        /// the project's declaration (ref int) holds.
        /// </summary>
        internal static IntPtr SendMessageTimeout(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, int timeout, IntPtr result)
        {
            Control c = ControlOf(hWnd);
            if (c == null && hWnd != DesktopHandle)
            {
                return IntPtr.Zero;
            }
            IntPtr answer = IntPtr.Zero;
            if (c != null)
            {
                Func<IntPtr> process;
                if (msg == WM_NULL)
                {
                    process = () => IntPtr.Zero;
                }
                else if (msg == WM_NCHITTEST)
                {
                    Point point = new Point((short)lParam.ToInt64(), (short)(lParam.ToInt64() >> 16));
                    process = () => (IntPtr)HitTest(c, point);
                }
                else
                {
                    process = () => (IntPtr)XplatSendMessage.Invoke(null, new object[] { hWnd, Enum.ToObject(Msg, msg), wParam, lParam });
                }
                if (c.InvokeRequired)
                {
                    IAsyncResult r = c.BeginInvoke(process);
                    if (!r.AsyncWaitHandle.WaitOne(Math.Max(timeout, MinimumWait)))
                    {
                        return IntPtr.Zero;
                    }
                    answer = (IntPtr)c.EndInvoke(r);
                }
                else
                {
                    answer = process();
                }
            }
            if (result != IntPtr.Zero)
            {
                Marshal.WriteInt32(result, (int)answer.ToInt64());
            }
            return (IntPtr)1;
        }

        /// <summary>
        /// HTCLIENT (1) in the client area, HTCAPTION (2) above it and HTBORDER (18) beside it in
        /// the window, HTNOWHERE (0) outside.
        /// </summary>
        private static int HitTest(Control c, Point point)
        {
            Rectangle client = c.RectangleToScreen(c.ClientRectangle);
            Rectangle window = c.Parent == null ? c.Bounds : c.Parent.RectangleToScreen(c.Bounds);
            if (client.Contains(point))
            {
                return 1;
            }
            if (window.Contains(point))
            {
                return point.Y < client.Top ? 2 : 18;
            }
            return 0;
        }

        /// <summary>
        /// Posts to the window's UI thread; WM_IME_CHAR arrives as WM_CHAR, as DefWindowProc turns
        /// it.
        /// </summary>
        internal static bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            if (ControlOf(hWnd) == null)
            {
                return false;
            }
            if (msg == WM_IME_CHAR)
            {
                msg = WM_CHAR;
            }
            return (bool)XplatPostMessage.Invoke(null, new object[] { hWnd, Enum.ToObject(Msg, msg), wParam, lParam });
        }

        /// <summary>
        /// Returns once the window's UI thread has processed what was posted to it before, or
        /// after a second.
        /// </summary>
        internal static void Sync(IntPtr hWnd)
        {
            Control c = ControlOf(hWnd);
            if (c != null && c.InvokeRequired)
            {
                c.BeginInvoke(new Action(() => { })).AsyncWaitHandle.WaitOne(1000);
            }
        }
    }
}
