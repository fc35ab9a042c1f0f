// Stand-in for the input functions of Windows' user32.dll under Mono on Linux: SendInput and
// mouse_event move the real pointer and deliver button, wheel and key messages to the WinForms
// controls as Windows' input system routes them (buttons to the control under the pointer, or the
// one that took the press; keys to the focused control, where Mono's message loop translates them
// into characters as TranslateMessage does). The key state table is Mono's own
// (X11Keyboard.key_state_table), which the controls' modifier keys and that translation read.
using System;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Win32Stub
{
    internal static class Input
    {
        private const int MOUSEEVENTF_MOVE = 0x0001;
        private const int MOUSEEVENTF_LEFTDOWN = 0x0002;
        private const int MOUSEEVENTF_RIGHTDOWN = 0x0008;
        private const int MOUSEEVENTF_MIDDLEDOWN = 0x0020;
        private const int MOUSEEVENTF_WHEEL = 0x0800;
        private const int MOUSEEVENTF_ABSOLUTE = 0x8000;
        private const int KEYEVENTF_EXTENDEDKEY = 0x0001;
        private const int KEYEVENTF_KEYUP = 0x0002;
        private const int KEYEVENTF_UNICODE = 0x0004;

        private const int WM_KEYDOWN = 0x0100;
        private const int WM_KEYUP = 0x0101;
        private const int WM_CHAR = 0x0102;
        private const int WM_SYSKEYDOWN = 0x0104;
        private const int WM_SYSKEYUP = 0x0105;
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_RBUTTONDOWN = 0x0204;
        private const int WM_MBUTTONDOWN = 0x0207;
        private const int WM_MOUSEWHEEL = 0x020A;

        private const int VK_LBUTTON = 0x01;
        private const int VK_RBUTTON = 0x02;
        private const int VK_MBUTTON = 0x04;
        private const int VK_SHIFT = 0x10;
        private const int VK_CONTROL = 0x11;
        private const int VK_MENU = 0x12;
        private const int VK_F10 = 0x79;

        /// <summary>
        /// The US keyboard: the characters of the OEM and digit keys, unshifted and shifted, and
        /// their virtual keys.
        /// </summary>
        private const string Unshifted = "`1234567890-=[]\\;',./";
        private const string Shifted = "~!@#$%^&*()_+{}|:\"<>?";
        private static readonly byte[] OemKeys = { 0xC0, 0x31, 0x32, 0x33, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0x30, 0xBD, 0xBB, 0xDB, 0xDD, 0xDC, 0xBA, 0xDE, 0xBC, 0xBE, 0xBF };

        private const BindingFlags Internal = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        private static readonly FieldInfo KeyboardField = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUIX11").GetField("Keyboard", Internal);
        private static readonly byte[] NoKeyboard = new byte[256];

        /// <summary>
        /// The window that took the last button press: the release goes there.
        /// </summary>
        private static IntPtr _capture;
        private static int _lastDownMessage;
        private static IntPtr _lastDownWindow;
        private static Point _lastDownPoint;
        private static int _lastDownTime;

        /// <summary>
        /// A field of Mono's X11Keyboard, null before WinForms has started.
        /// </summary>
        private static object KeyboardData(string name)
        {
            object keyboard = KeyboardField.GetValue(null);
            return keyboard == null ? null : keyboard.GetType().GetField(name, Internal).GetValue(keyboard);
        }

        private static byte[] KeyState
        {
            get { return (byte[])KeyboardData("key_state_table") ?? NoKeyboard; }
        }

        /// <summary>
        /// Plays the INPUT records (mouse and keyboard) in order; answers how many.
        /// </summary>
        internal static int SendInput(int count, IntPtr inputs, int size)
        {
            for (int i = 0; i < count; i++)
            {
                IntPtr input = inputs + i * size;
                IntPtr data = input + IntPtr.Size;
                if (Marshal.ReadInt32(input) == 0)
                {
                    MouseEvent(Marshal.ReadInt32(data, 12), Marshal.ReadInt32(data), Marshal.ReadInt32(data, 4), Marshal.ReadInt32(data, 8));
                }
                else if (Marshal.ReadInt32(input) == 1)
                {
                    KeyEvent(Marshal.ReadInt16(data) & 0xFFFF, Marshal.ReadInt16(data, 2) & 0xFFFF, Marshal.ReadInt32(data, 4));
                }
            }
            return count;
        }

        /// <summary>
        /// Moves the pointer (absolute moves are 0..65535 over the screen), then presses and
        /// releases buttons and turns the wheel where it is.
        /// </summary>
        internal static void MouseEvent(int flags, int dx, int dy, int data)
        {
            if ((flags & MOUSEEVENTF_MOVE) != 0)
            {
                Rectangle screen = Screen.PrimaryScreen.Bounds;
                Cursor.Position = (flags & MOUSEEVENTF_ABSOLUTE) != 0
                    ? new Point(screen.Left + (int)((long)dx * screen.Width / 65536), screen.Top + (int)((long)dy * screen.Height / 65536))
                    : new Point(Cursor.Position.X + dx, Cursor.Position.Y + dy);
            }
            Button(flags, MOUSEEVENTF_LEFTDOWN, VK_LBUTTON, WM_LBUTTONDOWN);
            Button(flags, MOUSEEVENTF_RIGHTDOWN, VK_RBUTTON, WM_RBUTTONDOWN);
            Button(flags, MOUSEEVENTF_MIDDLEDOWN, VK_MBUTTON, WM_MBUTTONDOWN);
            if ((flags & MOUSEEVENTF_WHEEL) != 0)
            {
                Point point = Cursor.Position;
                IntPtr target = Windows.WindowFromPoint(point);
                Windows.PostMessage(target, WM_MOUSEWHEEL, (IntPtr)(((short)data << 16) | ButtonFlags()), (IntPtr)((point.X & 0xFFFF) | (point.Y << 16)));
                Windows.Sync(target);
            }
        }

        /// <summary>
        /// One button: downFlag and the flag after it are its press and release, downMessage and
        /// the two after it its down, up and double-click messages. A press goes to the window
        /// under the pointer, and is a double click when it repeats the last press there within
        /// the double-click time and size.
        /// </summary>
        private static void Button(int flags, int downFlag, int vk, int downMessage)
        {
            foreach (bool down in new[] { true, false })
            {
                if ((flags & (down ? downFlag : downFlag << 1)) == 0)
                {
                    continue;
                }
                Point point = Cursor.Position;
                IntPtr target;
                int message;
                if (down)
                {
                    KeyState[vk] |= 0x80;
                    target = _capture = Windows.WindowFromPoint(point);
                    message = downMessage;
                    Size size = SystemInformation.DoubleClickSize;
                    if (downMessage == _lastDownMessage && target == _lastDownWindow && Environment.TickCount - _lastDownTime <= SystemInformation.DoubleClickTime
                        && Math.Abs(point.X - _lastDownPoint.X) <= size.Width / 2 && Math.Abs(point.Y - _lastDownPoint.Y) <= size.Height / 2)
                    {
                        message = downMessage + 2;
                        _lastDownMessage = 0;
                    }
                    else
                    {
                        _lastDownMessage = downMessage;
                        _lastDownWindow = target;
                        _lastDownPoint = point;
                        _lastDownTime = Environment.TickCount;
                    }
                }
                else
                {
                    KeyState[vk] &= 0x7F;
                    target = _capture != IntPtr.Zero ? _capture : Windows.WindowFromPoint(point);
                    _capture = IntPtr.Zero;
                    message = downMessage + 1;
                }
                Point? client = Windows.ScreenToClient(target, point);
                if (client != null)
                {
                    Windows.PostMessage(target, message, (IntPtr)ButtonFlags(), (IntPtr)((client.Value.X & 0xFFFF) | (client.Value.Y << 16)));
                    Windows.Sync(target);
                }
            }
        }

        /// <summary>
        /// The MK_ flags of the buttons and modifier keys that are down.
        /// </summary>
        private static int ButtonFlags()
        {
            byte[] state = KeyState;
            return ((state[VK_LBUTTON] & 0x80) != 0 ? 0x01 : 0) | ((state[VK_RBUTTON] & 0x80) != 0 ? 0x02 : 0)
                | ((state[VK_SHIFT] & 0x80) != 0 ? 0x04 : 0) | ((state[VK_CONTROL] & 0x80) != 0 ? 0x08 : 0)
                | ((state[VK_MBUTTON] & 0x80) != 0 ? 0x10 : 0);
        }

        /// <summary>
        /// A key goes down or up in the state table and its message goes to the focused control
        /// (WM_SYSKEY* for Alt, F10 and keys with Alt down and Ctrl up); a KEYEVENTF_UNICODE press
        /// arrives as WM_CHAR of the character.
        /// </summary>
        private static void KeyEvent(int vk, int scan, int flags)
        {
            Control focus = Windows.Focused();
            IntPtr target = focus != null ? focus.Handle : Windows.GetForegroundWindow();
            if ((flags & KEYEVENTF_UNICODE) != 0)
            {
                if ((flags & KEYEVENTF_KEYUP) == 0)
                {
                    Windows.PostMessage(target, WM_CHAR, (IntPtr)scan, (IntPtr)1);
                    Windows.Sync(target);
                }
                return;
            }
            byte[] state = KeyState;
            bool up = (flags & KEYEVENTF_KEYUP) != 0;
            bool wasDown = (state[vk] & 0x80) != 0;
            int generic = vk >= 0xA0 && vk <= 0xA5 ? VK_SHIFT + (vk - 0xA0) / 2 : vk;
            foreach (int key in new[] { vk, generic })
            {
                state[key] = (byte)(up ? state[key] & 0x7F : (state[key] | 0x80) ^ ((state[key] & 0x80) == 0 ? 1 : 0));
            }
            bool alt = (state[VK_MENU] & 0x80) != 0 || generic == VK_MENU;
            bool system = generic == VK_MENU || vk == VK_F10 || (alt && (state[VK_CONTROL] & 0x80) == 0);
            int lParam = 1 | ((scan != 0 ? scan : (int)MapVirtualKey(vk, 0)) & 0xFF) << 16 | ((flags & KEYEVENTF_EXTENDEDKEY) != 0 ? 1 << 24 : 0)
                | (alt ? 1 << 29 : 0) | (up || wasDown ? 1 << 30 : 0) | (up ? 1 << 31 : 0);
            Windows.PostMessage(target, up ? (system ? WM_SYSKEYUP : WM_KEYUP) : (system ? WM_SYSKEYDOWN : WM_KEYDOWN), (IntPtr)vk, (IntPtr)lParam);
            Windows.Sync(target);
        }

        internal static bool GetKeyboardState(IntPtr keyState)
        {
            Marshal.Copy(KeyState, 0, keyState, 256);
            return true;
        }

        internal static bool SetKeyboardState(IntPtr keyState)
        {
            Marshal.Copy(keyState, KeyState, 0, 256);
            return true;
        }

        /// <summary>
        /// The high bit when the key is down, the low bit when it is toggled on.
        /// </summary>
        internal static short GetKeyState(int vk)
        {
            byte state = KeyState[vk & 0xFF];
            return unchecked((short)(((state & 0x80) != 0 ? 0xFF80 : 0) | (state & 0x01)));
        }

        /// <summary>
        /// MAPVK_VK_TO_VSC (0): the scan code of the key that Mono maps to the virtual key.
        /// </summary>
        internal static uint MapVirtualKey(int code, int mapType)
        {
            int[] vkeys = (int[])KeyboardData("keyc2vkey");
            int[] scans = (int[])KeyboardData("keyc2scan");
            for (int keycode = 0; mapType == 0 && vkeys != null && keycode < vkeys.Length; keycode++)
            {
                if (vkeys[keycode] != 0 && (vkeys[keycode] & 0xFF) == code)
                {
                    return (uint)(scans[keycode] & 0xFF);
                }
            }
            return 0;
        }

        /// <summary>
        /// The virtual key that types the character on the US keyboard, with 0x100 when it needs
        /// Shift (0x200: Ctrl); -1 for none.
        /// </summary>
        internal static short VkKeyScan(char ch)
        {
            if (ch >= 'a' && ch <= 'z')
            {
                return (short)(ch - 'a' + 'A');
            }
            if (ch >= 'A' && ch <= 'Z')
            {
                return (short)(0x100 | ch);
            }
            if (Unshifted.IndexOf(ch) >= 0)
            {
                return OemKeys[Unshifted.IndexOf(ch)];
            }
            if (Shifted.IndexOf(ch) >= 0)
            {
                return (short)(0x100 | OemKeys[Shifted.IndexOf(ch)]);
            }
            switch (ch)
            {
                case ' ':
                    return 0x20;
                case '\t':
                    return 0x09;
                case '\r':
                    return 0x0D;
                case '\n':
                    return 0x20D;
                case '\b':
                    return 0x08;
                case '\x1B':
                    return 0x1B;
            }
            return -1;
        }

        internal static Point GetCursorPos()
        {
            return Cursor.Position;
        }

        /// <summary>
        /// The pointer shows, at its place, the cursor of the control under it: the wait cursor
        /// where the control or the application waits.
        /// </summary>
        internal static bool GetCursorInfo(IntPtr info)
        {
            Point point = Cursor.Position;
            Control c = Windows.ControlOf(Windows.WindowFromPoint(point));
            Cursor cursor = c == null ? Cursors.Default : Windows.OnUI(c, () => c.UseWaitCursor || Cursor.Current == Cursors.WaitCursor ? Cursors.WaitCursor : c.Cursor);
            Marshal.WriteInt32(info, 4, 1);
            Marshal.WriteIntPtr(info, 8, cursor.Handle);
            Marshal.WriteInt32(info, 8 + IntPtr.Size, point.X);
            Marshal.WriteInt32(info, 12 + IntPtr.Size, point.Y);
            return true;
        }
    }
}
