/*
 * Declares the oleacc.dll calls that map between windows, screen points and MSAA IAccessible
 * objects. It also declares the constants read from those objects: the window object id, state
 * bits and role numbers. Each import returns an HRESULT as an int and passes the object back in an
 * out parameter.
 */
using System;
using System.Runtime.InteropServices;
using Accessibility;

namespace UIRobotCore
{
    /// <summary>
    /// Windows' oleacc.dll: the accessible objects of windows.
    /// </summary>
    public static class Oleacc
    {
        /// <summary>
        /// dwObjectID takes an AccessibleObjectID value such as OBJID_WINDOW. riid must be
        /// IAccessible's interface id for ppvObject to be usable as an IAccessible.
        /// </summary>
        [DllImport("oleacc.dll")]
        public static extern int AccessibleObjectFromWindow(IntPtr hwnd, uint dwObjectID, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out IAccessible ppvObject);

        [DllImport("oleacc.dll")]
        public static extern int WindowFromAccessibleObject([MarshalAs(UnmanagedType.Interface)] IAccessible pacc, out IntPtr phwnd);

        /// <summary>
        /// pvarChild is a VARIANT. Per MSAA, it holds CHILDID_SELF (0) when the point hits the
        /// returned object itself, or a child id when it hits a simple element inside that object.
        /// </summary>
        [DllImport("oleacc.dll")]
        public static extern int AccessibleObjectFromPoint(User32.POINT ptScreen, [MarshalAs(UnmanagedType.Interface)] out IAccessible ppacc, out object pvarChild);
    }

    /// <summary>
    /// The object ids of AccessibleObjectFromWindow.
    /// </summary>
    public enum AccessibleObjectID : uint
    {
        /// <summary>
        /// OBJID_WINDOW asks for the object of the window itself rather than of its client area.
        /// </summary>
        OBJID_WINDOW = 0x00000000
    }

    /// <summary>
    /// The state bits of IAccessible.get_accState.
    /// </summary>
    public static class AccessibleStates
    {
        /// <summary>
        /// The states are bit flags, so test each one by AND-ing it with the accState value. For
        /// example, 0x14 has both Focused (0x04) and Checked (0x10) set.
        /// </summary>
        public const int Unavailable = 0x00000001;
        public const int Focused = 0x00000004;
        public const int Checked = 0x00000010;
        public const int Busy = 0x00000800;
    }

    /// <summary>
    /// The roles of IAccessible.get_accRole; their names are what selectors hold.
    /// </summary>
    public enum AccRoles
    {
        /// <summary>
        /// The values run from 1 through 0x40 with none skipped, matching MSAA's ROLE_SYSTEM
        /// numbers, so a number from accRole converts by cast and Enum.GetName gives the name a
        /// selector holds. A number outside that range has no name.
        /// </summary>
        ROLE_SYSTEM_TITLEBAR = 0x01,
        ROLE_SYSTEM_MENUBAR = 0x02,
        ROLE_SYSTEM_SCROLLBAR = 0x03,
        ROLE_SYSTEM_GRIP = 0x04,
        ROLE_SYSTEM_SOUND = 0x05,
        ROLE_SYSTEM_CURSOR = 0x06,
        ROLE_SYSTEM_CARET = 0x07,
        ROLE_SYSTEM_ALERT = 0x08,
        ROLE_SYSTEM_WINDOW = 0x09,
        ROLE_SYSTEM_CLIENT = 0x0A,
        ROLE_SYSTEM_MENUPOPUP = 0x0B,
        ROLE_SYSTEM_MENUITEM = 0x0C,
        ROLE_SYSTEM_TOOLTIP = 0x0D,
        ROLE_SYSTEM_APPLICATION = 0x0E,
        ROLE_SYSTEM_DOCUMENT = 0x0F,
        ROLE_SYSTEM_PANE = 0x10,
        ROLE_SYSTEM_CHART = 0x11,
        ROLE_SYSTEM_DIALOG = 0x12,
        ROLE_SYSTEM_BORDER = 0x13,
        ROLE_SYSTEM_GROUPING = 0x14,
        ROLE_SYSTEM_SEPARATOR = 0x15,
        ROLE_SYSTEM_TOOLBAR = 0x16,
        ROLE_SYSTEM_STATUSBAR = 0x17,
        ROLE_SYSTEM_TABLE = 0x18,
        ROLE_SYSTEM_COLUMNHEADER = 0x19,
        ROLE_SYSTEM_ROWHEADER = 0x1A,
        ROLE_SYSTEM_COLUMN = 0x1B,
        ROLE_SYSTEM_ROW = 0x1C,
        ROLE_SYSTEM_CELL = 0x1D,
        ROLE_SYSTEM_LINK = 0x1E,
        ROLE_SYSTEM_HELPBALLOON = 0x1F,
        ROLE_SYSTEM_CHARACTER = 0x20,
        ROLE_SYSTEM_LIST = 0x21,
        ROLE_SYSTEM_LISTITEM = 0x22,
        ROLE_SYSTEM_OUTLINE = 0x23,
        ROLE_SYSTEM_OUTLINEITEM = 0x24,
        ROLE_SYSTEM_PAGETAB = 0x25,
        ROLE_SYSTEM_PROPERTYPAGE = 0x26,
        ROLE_SYSTEM_INDICATOR = 0x27,
        ROLE_SYSTEM_GRAPHIC = 0x28,
        ROLE_SYSTEM_STATICTEXT = 0x29,
        ROLE_SYSTEM_TEXT = 0x2A,
        ROLE_SYSTEM_PUSHBUTTON = 0x2B,
        ROLE_SYSTEM_CHECKBUTTON = 0x2C,
        ROLE_SYSTEM_RADIOBUTTON = 0x2D,
        ROLE_SYSTEM_COMBOBOX = 0x2E,
        ROLE_SYSTEM_DROPLIST = 0x2F,
        ROLE_SYSTEM_PROGRESSBAR = 0x30,
        ROLE_SYSTEM_DIAL = 0x31,
        ROLE_SYSTEM_HOTKEYFIELD = 0x32,
        ROLE_SYSTEM_SLIDER = 0x33,
        ROLE_SYSTEM_SPINBUTTON = 0x34,
        ROLE_SYSTEM_DIAGRAM = 0x35,
        ROLE_SYSTEM_ANIMATION = 0x36,
        ROLE_SYSTEM_EQUATION = 0x37,
        ROLE_SYSTEM_BUTTONDROPDOWN = 0x38,
        ROLE_SYSTEM_BUTTONMENU = 0x39,
        ROLE_SYSTEM_BUTTONDROPDOWNGRID = 0x3A,
        ROLE_SYSTEM_WHITESPACE = 0x3B,
        ROLE_SYSTEM_PAGETABLIST = 0x3C,
        ROLE_SYSTEM_CLOCK = 0x3D,
        ROLE_SYSTEM_SPLITBUTTON = 0x3E,
        ROLE_SYSTEM_IPADDRESS = 0x3F,
        ROLE_SYSTEM_OUTLINEBUTTON = 0x40
    }
}
