/*
 * Declares the user32.dll functions, messages, flags and structures that the program uses to find
 * and inspect windows, send them messages and synthesize mouse and keyboard input. The structures
 * use sequential or explicit layout so that their fields line up with the native ones passed by
 * ref or out. The size-prefixed ones (CURSORINFO, GUITHREADINFO) must have cbSize set before the
 * call. The classes GA, SWP and WindowLong group further flag values by the function that takes
 * them.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace UIRobotCore
{
    /// <summary>
    /// Windows' user32.dll: windows, messages, input, cursor and keyboard state.
    /// </summary>
    public static class User32
    {
        /// <summary>
        /// These are GetWindow commands: GW_CHILD gives the first child and GW_HWNDNEXT the next
        /// sibling in z-order, so together they walk a window's children.
        /// </summary>
        public const uint GW_HWNDNEXT = 2;
        public const uint GW_CHILD = 5;
        public const uint GA_ROOTOWNER = 3;

        /// <summary>
        /// WM_NULL does nothing, so sending it with a timeout tells whether the window's thread
        /// still answers messages.
        /// </summary>
        public const uint WM_NULL = 0x0000;
        /// <summary>
        /// WM_NCHITTEST and the WM_NC* mouse messages carry screen coordinates in lParam, unlike
        /// the client-area ones below.
        /// </summary>
        public const uint WM_NCHITTEST = 0x0084;
        public const uint WM_NCLBUTTONDOWN = 0x00A1;
        public const uint WM_NCLBUTTONUP = 0x00A2;
        public const uint WM_NCLBUTTONDBLCLK = 0x00A3;
        public const uint WM_NCRBUTTONDOWN = 0x00A4;
        public const uint WM_NCRBUTTONUP = 0x00A5;
        public const uint WM_NCRBUTTONDBLCLK = 0x00A6;
        public const uint WM_NCMBUTTONDOWN = 0x00A7;
        public const uint WM_NCMBUTTONUP = 0x00A8;
        public const uint WM_KEYDOWN = 0x0100;
        public const uint WM_KEYUP = 0x0101;
        public const uint WM_SYSKEYDOWN = 0x0104;
        public const uint WM_SYSKEYUP = 0x0105;
        public const uint WM_SYSCOMMAND = 0x0112;
        /// <summary>
        /// Client-area mouse messages carry x in the low word and y in the high word of lParam, and
        /// the held buttons (MK_*) in wParam.
        /// </summary>
        public const uint WM_MOUSEMOVE = 0x0200;
        public const uint WM_LBUTTONDOWN = 0x0201;
        public const uint WM_LBUTTONUP = 0x0202;
        public const uint WM_LBUTTONDBLCLK = 0x0203;
        public const uint WM_RBUTTONDOWN = 0x0204;
        public const uint WM_RBUTTONUP = 0x0205;
        public const uint WM_RBUTTONDBLCLK = 0x0206;
        public const uint WM_MBUTTONDOWN = 0x0207;
        public const uint WM_MBUTTONUP = 0x0208;

        /// <summary>
        /// These are the wParam values of WM_SYSCOMMAND.
        /// </summary>
        public const int SC_MAXIMIZE = 0xF030;
        public const int SC_CLOSE = 0xF060;
        public const int SC_RESTORE = 0xF120;
        public const int SC_CONTEXTHELP = 0xF180;

        public const int MK_LBUTTON = 0x0001;
        public const int MK_RBUTTON = 0x0002;

        /// <summary>
        /// SMTO_BLOCK keeps the calling thread from handling other messages while
        /// SendMessageTimeout waits.
        /// </summary>
        public const int SMTO_BLOCK = 0x0001;

        /// <summary>
        /// These are the values of INPUT.type, which tell which member of the union is filled.
        /// </summary>
        public const int INPUT_MOUSE = 0;
        public const int INPUT_KEYBOARD = 1;

        /// <summary>
        /// These are button flags of MOUSEINPUT.dwFlags; with MOUSEEVENTF_WHEEL, mouseData holds
        /// the wheel distance, a multiple of 120 per notch.
        /// </summary>
        public const int MOUSEEVENTF_LEFTDOWN = 0x0002;
        public const int MOUSEEVENTF_LEFTUP = 0x0004;
        public const int MOUSEEVENTF_RIGHTDOWN = 0x0008;
        public const int MOUSEEVENTF_RIGHTUP = 0x0010;
        public const int MOUSEEVENTF_MIDDLEDOWN = 0x0020;
        public const int MOUSEEVENTF_MIDDLEUP = 0x0040;
        public const int MOUSEEVENTF_WHEEL = 0x0800;
        /// <summary>
        /// MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE: dx and dy are 0..65535 over the screen.
        /// </summary>
        public const int ABSOLUTE_MOVE = 0x8001;

        /// <summary>
        /// With KEYEVENTF_UNICODE, wScan carries a UTF-16 code unit and wVk must be 0, so text is
        /// typed without a virtual key.
        /// </summary>
        public const int KEYEVENTF_EXTENDEDKEY = 0x0001;
        public const int KEYEVENTF_KEYUP = 0x0002;
        public const int KEYEVENTF_UNICODE = 0x0004;

        /// <summary>
        /// This bit of CURSORINFO.flags is set while the cursor is shown.
        /// </summary>
        public const int CURSOR_SHOWING = 0x00000001;

        public const int ERROR_ACCESS_DENIED = 5;

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int x;
            public int y;

            public POINT(int x, int y)
            {
                this.x = x;
                this.y = y;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;

            public int Width
            {
                // Right and bottom lie just outside the rectangle, so left 10 and right 110 give a
                // width of 100.
                get { return right - left; }
            }

            public int Height
            {
                get { return bottom - top; }
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CURSORINFO
        {
            /// <summary>
            /// This must hold Marshal.SizeOf(typeof(CURSORINFO)) before GetCursorInfo, or the call
            /// fails.
            /// </summary>
            public int cbSize;
            public int flags;
            public IntPtr hCursor;
            public POINT ptScreenPos;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct GUITHREADINFO
        {
            /// <summary>
            /// This must hold the structure's size before GetGUIThreadInfo; a thread id of 0 reads
            /// the foreground thread.
            /// </summary>
            public int cbSize;
            public int flags;
            public IntPtr hwndActive;
            public IntPtr hwndFocus;
            public IntPtr hwndCapture;
            public IntPtr hwndMenuOwner;
            public IntPtr hwndMoveSize;
            public IntPtr hwndCaret;
            public RECT rcCaret;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MOUSEINPUT
        {
            public int dx;
            public int dy;
            public int mouseData;
            public int dwFlags;
            public int time;
            public IntPtr dwExtraInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct KEYBDINPUT
        {
            public short wVk;
            public short wScan;
            public int dwFlags;
            public int time;
            public IntPtr dwExtraInfo;
        }

        /// <summary>
        /// The union of INPUT: every member starts at its beginning.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct INPUTUNION
        {
            /// <summary>
            /// MOUSEINPUT is the larger member, so it gives the union, and with it INPUT, the size
            /// that SendInput's cbSize must state.
            /// </summary>
            [FieldOffset(0)]
            public MOUSEINPUT mi;
            [FieldOffset(0)]
            public KEYBDINPUT ki;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct INPUT
        {
            public int type;
            public INPUTUNION ui;
        }

        [DllImport("user32.dll")]
        public static extern IntPtr GetDesktopWindow();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        [DllImport("user32.dll")]
        public static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

        [DllImport("user32.dll")]
        public static extern IntPtr GetParent(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr GetAncestor(IntPtr hwnd, uint gaFlags);

        [DllImport("user32.dll")]
        public static extern bool IsChild(IntPtr hWndParent, IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool IsZoomed(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// nMaxCount counts the terminating null; the return is the number of characters copied,
        /// and 0 on failure or for empty text.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll")]
        public static extern int GetDlgCtrlID(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, ref RECT lpRect);

        [DllImport("user32.dll")]
        public static extern bool GetClientRect(IntPtr hWnd, ref RECT lpRect);

        [DllImport("user32.dll")]
        public static extern bool ScreenToClient(IntPtr hWnd, ref POINT lpPoint);

        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern IntPtr SetActiveWindow(IntPtr hWnd);

        /// <summary>
        /// The point is in physical pixels, not DPI-scaled logical ones.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr WindowFromPhysicalPoint(POINT Point);

        [DllImport("user32.dll")]
        public static extern int GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

        [DllImport("user32.dll")]
        public static extern bool GetGUIThreadInfo(int idThread, ref GUITHREADINFO lpgui);

        /// <summary>
        /// Returns 0 on failure or timeout and writes the message's own result to lpdwResult;
        /// uTimeout is in milliseconds.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int SendMessageTimeout(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam, int fuFlags, int uTimeout, ref int lpdwResult);

        /// <summary>
        /// Queues the message and returns at once, without waiting for the window to handle it.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool PostMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);

        /// <summary>
        /// A nonzero fAttach joins the two threads' input state, and 0 separates them again.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool AttachThreadInput(IntPtr idAttach, IntPtr idAttachTo, int fAttach);

        /// <summary>
        /// Returns how many events were inserted; on 0 the error is read with
        /// Marshal.GetLastWin32Error, which SetLastError makes available. cbSize is the size of one
        /// INPUT.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

        [DllImport("user32.dll")]
        public static extern void mouse_event(int dwFlags, int dx, int dy, int dwData, int dwExtraInfo);

        /// <summary>
        /// Both take a 256-byte array, one byte per virtual key.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool GetKeyboardState(byte[] lpKeyState);

        [DllImport("user32.dll")]
        public static extern bool SetKeyboardState(byte[] lpKeyState);

        /// <summary>
        /// The high bit of the result is set while the key is down, and the low bit while it is
        /// toggled, as Caps Lock is.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern short GetKeyState(int nVirtKey);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern uint MapVirtualKey(int uCode, int uMapType);

        /// <summary>
        /// The low byte of the result is the virtual key and the high byte the shift state it
        /// needs; the result is -1 when no key yields the character.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern short VkKeyScan(char ch);

        [DllImport("user32.dll")]
        public static extern bool GetCursorPos(out POINT lpPoint);

        [DllImport("user32.dll")]
        public static extern bool GetCursorInfo(out CURSORINFO pci);

        /// <summary>
        /// Every DC from GetWindowDC is to be given back with ReleaseDC for the same window.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr GetWindowDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
    }

    /// <summary>
    /// The gaFlags of GetAncestor.
    /// </summary>
    public static class GA
    {
        public const uint GA_ROOT = 2;
        public const uint GA_ROOTOWNER = 3;
    }

    /// <summary>
    /// The uFlags of SetWindowPos.
    /// </summary>
    public static class SWP
    {
        /// <summary>
        /// With both flags, SetWindowPos keeps size and place and changes only the z-order.
        /// </summary>
        public const uint SWP_NOSIZE = 0x0001;
        public const uint SWP_NOMOVE = 0x0002;
    }

    /// <summary>
    /// The nIndex of GetWindowLongPtr.
    /// </summary>
    public static class WindowLong
    {
        public const int GWL_EXSTYLE = -20;
    }
}
