// Stand-in for Windows' oleacc.dll under Mono on Linux, whose WinForms AccessibleObject implements
// no IAccessible member: the window object (OBJID_WINDOW) and the client object (OBJID_CLIENT) of
// each WinForms control, built as Windows builds them. The window object holds the client object;
// the client object holds the window objects of the child windows (ids 1..n in z-order) and, for
// list boxes and combo boxes, their items as simple children (the ids after those).
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;
using Accessibility;

namespace Win32Stub
{
    internal sealed class Accessible : IAccessible
    {
        private const int ROLE_SYSTEM_WINDOW = 0x09;
        private const int ROLE_SYSTEM_CLIENT = 0x0A;
        private const int ROLE_SYSTEM_GROUPING = 0x14;
        private const int ROLE_SYSTEM_TABLE = 0x18;
        private const int ROLE_SYSTEM_LIST = 0x21;
        private const int ROLE_SYSTEM_LISTITEM = 0x22;
        private const int ROLE_SYSTEM_STATICTEXT = 0x29;
        private const int ROLE_SYSTEM_TEXT = 0x2A;
        private const int ROLE_SYSTEM_PUSHBUTTON = 0x2B;
        private const int ROLE_SYSTEM_CHECKBUTTON = 0x2C;
        private const int ROLE_SYSTEM_RADIOBUTTON = 0x2D;
        private const int ROLE_SYSTEM_COMBOBOX = 0x2E;
        private const int ROLE_SYSTEM_PROGRESSBAR = 0x30;

        private const int STATE_SYSTEM_UNAVAILABLE = 0x00000001;
        private const int STATE_SYSTEM_SELECTED = 0x00000002;
        private const int STATE_SYSTEM_FOCUSED = 0x00000004;
        private const int STATE_SYSTEM_CHECKED = 0x00000010;
        private const int STATE_SYSTEM_BUSY = 0x00000800;
        private const int STATE_SYSTEM_INVISIBLE = 0x00008000;

        private const int SELFLAG_TAKEFOCUS = 0x01;
        private const int SELFLAG_TAKESELECTION = 0x02;
        private const int SELFLAG_ADDSELECTION = 0x08;
        private const int SELFLAG_REMOVESELECTION = 0x10;

        private const int OBJID_WINDOW = 0;
        private const int OBJID_CLIENT = -4;
        private const int S_OK = 0;
        private const int E_INVALIDARG = unchecked((int)0x80070057);
        private const int DISP_E_MEMBERNOTFOUND = unchecked((int)0x80020003);
        private const short VT_I4 = 3;

        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_LBUTTONUP = 0x0202;
        private const int WM_LBUTTONDBLCLK = 0x0203;

        /// <summary>
        /// One window object and one client object per control, so that a control's objects are
        /// the same objects each time.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, Accessible> WindowObjects = new ConditionalWeakTable<Control, Accessible>();
        private static readonly ConditionalWeakTable<Control, Accessible> ClientObjects = new ConditionalWeakTable<Control, Accessible>();

        internal readonly Control Control;
        private readonly bool _client;

        private Accessible(Control control, bool client)
        {
            Control = control;
            _client = client;
        }

        internal static Accessible Of(Control c, bool client)
        {
            return (client ? ClientObjects : WindowObjects).GetValue(c, k => new Accessible(k, client));
        }

        /// <summary>
        /// Only OBJID_WINDOW and OBJID_CLIENT are answered, and any other id gives E_INVALIDARG,
        /// whereas oleacc also builds objects for ids such as OBJID_TITLEBAR, OBJID_MENU and
        /// OBJID_VSCROLL. No WM_GETOBJECT is sent either, so a control never supplies its own
        /// object as it can on Windows.
        /// </summary>
        internal static int AccessibleObjectFromWindow(IntPtr hWnd, int objectId, IntPtr result)
        {
            Control c = Windows.ControlOf(hWnd);
            if (c == null || (objectId != OBJID_WINDOW && objectId != OBJID_CLIENT))
            {
                return E_INVALIDARG;
            }
            Marshal.WriteIntPtr(result, Marshal.GetComInterfaceForObject(Of(c, objectId == OBJID_CLIENT), typeof(IAccessible)));
            return S_OK;
        }

        /// <summary>
        /// Only objects made by this class are recognised, and any other IAccessible gives
        /// E_INVALIDARG. Oleacc instead climbs accParent from any object until it reaches one that
        /// belongs to a window.
        /// </summary>
        internal static int WindowFromAccessibleObject(IntPtr acc, IntPtr hWnd)
        {
            Accessible accessible = Marshal.GetObjectForIUnknown(acc) as Accessible;
            if (accessible == null)
            {
                return E_INVALIDARG;
            }
            Marshal.WriteIntPtr(hWnd, accessible.Control.Handle);
            return S_OK;
        }

        /// <summary>
        /// From the window object of the window at the point, hit tests go down while they answer
        /// a child object; the VARIANT gets the child id (VT_I4).
        /// </summary>
        internal static int AccessibleObjectFromPoint(Point point, IntPtr result, IntPtr child)
        {
            Control c = Windows.ControlOf(Windows.WindowFromPoint(point));
            if (c == null)
            {
                return E_INVALIDARG;
            }
            IAccessible acc = Of(c, false);
            object hit;
            while ((hit = acc.accHitTest(point.X, point.Y)) is IAccessible && hit != acc)
            {
                acc = (IAccessible)hit;
            }
            Marshal.WriteIntPtr(result, Marshal.GetComInterfaceForObject(acc, typeof(IAccessible)));
            Marshal.WriteInt64(child, 0);
            Marshal.WriteInt64(child, 8, 0);
            Marshal.WriteInt16(child, VT_I4);
            Marshal.WriteInt32(child, 8, hit is int ? (int)hit : 0);
            return S_OK;
        }

        internal static IList ItemsOf(Control c)
        {
            return c is ListBox ? (IList)((ListBox)c).Items : c is ComboBox ? ((ComboBox)c).Items : null;
        }

        internal static string ItemText(ListControl list, int i)
        {
            return list.GetItemText(ItemsOf(list)[i]);
        }

        /// <summary>
        /// The item's ValueMember property, or its text where the list has none.
        /// </summary>
        internal static string ItemValue(ListControl list, int i)
        {
            object item = ItemsOf(list)[i];
            PropertyDescriptor property = string.IsNullOrEmpty(list.ValueMember) ? null : TypeDescriptor.GetProperties(item).Find(list.ValueMember, true);
            return property == null ? ItemText(list, i) : Convert.ToString(property.GetValue(item));
        }

        private T UI<T>(Func<T> f)
        {
            return Windows.OnUI(Control, f);
        }

        private List<Control> ChildWindows()
        {
            return _client ? Windows.Children(Control) : new List<Control>();
        }

        /// <summary>
        /// What a child id names: the object itself (0), a child window's window object (child), or
        /// an item (its index in item); any other id is invalid.
        /// </summary>
        private void Resolve(object varChild, out Accessible child, out int item)
        {
            int id = Convert.ToInt32(varChild ?? 0);
            List<Control> windows = ChildWindows();
            IList items = _client ? ItemsOf(Control) : null;
            child = null;
            item = -1;
            if (id > 0 && id <= windows.Count)
            {
                child = Of(windows[id - 1], false);
            }
            else if (id > windows.Count && items != null && id <= windows.Count + UI(() => items.Count))
            {
                item = id - windows.Count - 1;
            }
            else if (id != 0)
            {
                throw new ArgumentException("No child " + id);
            }
        }

        private int ItemId(int item)
        {
            return ChildWindows().Count + item + 1;
        }

        /// <summary>
        /// A top-level window object has no parent here, whereas on Windows its parent is the
        /// desktop's client object.
        /// </summary>
        public object accParent
        {
            get
            {
                Control parent = Control.Parent;
                return _client ? Of(Control, false) : parent == null ? null : Of(parent, true);
            }
        }

        /// <summary>
        /// Here the window object has a single child, its client object (id 1). On Windows a window
        /// object reports seven children, among them the title bar, menu bar, client area and
        /// scroll bars.
        /// </summary>
        public int accChildCount
        {
            get
            {
                IList items = _client ? ItemsOf(Control) : null;
                return _client ? ChildWindows().Count + (items == null ? 0 : UI(() => items.Count)) : 1;
            }
        }

        public object get_accChild(object varChild)
        {
            if (!_client)
            {
                if (Convert.ToInt32(varChild) != 1)
                {
                    throw new ArgumentException("No child " + varChild);
                }
                return Of(Control, true);
            }
            Accessible child;
            int item;
            Resolve(varChild, out child, out item);
            return child;
        }

        public string get_accName(object varChild)
        {
            Accessible child;
            int item;
            Resolve(varChild, out child, out item);
            if (child != null)
            {
                return child.get_accName(0);
            }
            if (item >= 0)
            {
                return UI(() => ItemText((ListControl)Control, item));
            }
            return UI(() =>
            {
                if (Control.AccessibleName != null)
                {
                    return Control.AccessibleName;
                }
                int role = ClientRole();
                if (role != ROLE_SYSTEM_TEXT && role != ROLE_SYSTEM_LIST && role != ROLE_SYSTEM_COMBOBOX)
                {
                    return WithoutMnemonic(Control.Text);
                }
                // An edit, list or combo box is named by the label just before it in z-order.
                Control parent = Control.Parent;
                int index = parent == null ? -1 : parent.Controls.GetChildIndex(Control);
                Label label = index > 0 ? parent.Controls[index - 1] as Label : null;
                return label == null ? null : WithoutMnemonic(label.Text);
            });
        }

        private static string WithoutMnemonic(string text)
        {
            return text.Replace("&&", "\0").Replace("&", "").Replace("\0", "&");
        }

        /// <summary>
        /// The text of an edit is returned even when it is a password box, whereas oleacc refuses
        /// the value of an edit with the password style.
        /// </summary>
        public string get_accValue(object varChild)
        {
            Accessible child;
            int item;
            Resolve(varChild, out child, out item);
            if (child != null)
            {
                return child.get_accValue(0);
            }
            if (item >= 0)
            {
                return UI(() => ItemValue((ListControl)Control, item));
            }
            return UI(() => _client && (ClientRole() == ROLE_SYSTEM_TEXT || ClientRole() == ROLE_SYSTEM_COMBOBOX) ? Control.Text : null);
        }

        public object get_accRole(object varChild)
        {
            Accessible child;
            int item;
            Resolve(varChild, out child, out item);
            if (child != null)
            {
                return child.get_accRole(0);
            }
            if (item >= 0)
            {
                return ROLE_SYSTEM_LISTITEM;
            }
            return _client ? UI(ClientRole) : ROLE_SYSTEM_WINDOW;
        }

        /// <summary>
        /// The role that the control sets, else the role of the Windows control that it is.
        /// </summary>
        private int ClientRole()
        {
            Control c = Control;
            if (c.AccessibleRole != AccessibleRole.Default)
            {
                return (int)c.AccessibleRole;
            }
            return c is Button ? ROLE_SYSTEM_PUSHBUTTON
                : c is CheckBox ? ROLE_SYSTEM_CHECKBUTTON
                : c is RadioButton ? ROLE_SYSTEM_RADIOBUTTON
                : c is TextBoxBase ? ROLE_SYSTEM_TEXT
                : c is ListBox ? ROLE_SYSTEM_LIST
                : c is ComboBox ? ROLE_SYSTEM_COMBOBOX
                : c is Label ? ROLE_SYSTEM_STATICTEXT
                : c is GroupBox ? ROLE_SYSTEM_GROUPING
                : c is ProgressBar ? ROLE_SYSTEM_PROGRESSBAR
                : c is DataGridView ? ROLE_SYSTEM_TABLE
                : ROLE_SYSTEM_CLIENT;
        }

        /// <summary>
        /// STATE_SYSTEM_FOCUSABLE and STATE_SYSTEM_SELECTABLE are never set, although oleacc sets
        /// them on focusable controls and on list items.
        /// </summary>
        public object get_accState(object varChild)
        {
            Accessible child;
            int item;
            Resolve(varChild, out child, out item);
            if (child != null)
            {
                return child.get_accState(0);
            }
            return UI(() =>
            {
                Control c = Control;
                ListBox listBox = c as ListBox;
                ComboBox comboBox = c as ComboBox;
                if (item >= 0)
                {
                    bool selected = listBox != null ? listBox.GetSelected(item) : comboBox.SelectedIndex == item;
                    return (selected ? STATE_SYSTEM_SELECTED : 0) | (selected && c.Focused ? STATE_SYSTEM_FOCUSED : 0)
                        | (c is CheckedListBox && ((CheckedListBox)c).GetItemChecked(item) ? STATE_SYSTEM_CHECKED : 0);
                }
                bool isChecked = _client && ((c is CheckBox && ((CheckBox)c).CheckState == CheckState.Checked) || (c is RadioButton && ((RadioButton)c).Checked));
                return (c.Enabled ? 0 : STATE_SYSTEM_UNAVAILABLE) | (c.Focused ? STATE_SYSTEM_FOCUSED : 0)
                    | (isChecked ? STATE_SYSTEM_CHECKED : 0) | (c.Visible ? 0 : STATE_SYSTEM_INVISIBLE)
                    | (c.UseWaitCursor || c.Cursor == Cursors.WaitCursor ? STATE_SYSTEM_BUSY : 0);
            });
        }

        public string get_accDescription(object varChild)
        {
            return null;
        }

        public string get_accHelp(object varChild)
        {
            return null;
        }

        public int get_accHelpTopic(out string pszHelpFile, object varChild)
        {
            pszHelpFile = null;
            return 0;
        }

        /// <summary>
        /// This always returns null, whereas oleacc derives a shortcut such as Alt+N from the
        /// mnemonic in the control's text.
        /// </summary>
        public string get_accKeyboardShortcut(object varChild)
        {
            return null;
        }

        /// <summary>
        /// This is always null, unlike oleacc, which answers CHILDID_SELF (0) when the object has
        /// the keyboard focus and the focused child otherwise.
        /// </summary>
        public object accFocus
        {
            get { return null; }
        }

        /// <summary>
        /// The selected items of a list box or combo box: nothing, one child id, or an enumeration
        /// of child ids.
        /// </summary>
        public object accSelection
        {
            get
            {
                List<int> selected = UI(() => Control is ListBox ? ((ListBox)Control).SelectedIndices.Cast<int>().ToList()
                    : Control is ComboBox && ((ComboBox)Control).SelectedIndex >= 0 ? new List<int> { ((ComboBox)Control).SelectedIndex }
                    : new List<int>());
                List<object> ids = _client ? selected.Select(i => (object)ItemId(i)).ToList() : new List<object>();
                return ids.Count == 0 ? null : ids.Count == 1 ? ids[0] : new Selection(ids.ToArray());
            }
        }

        public string get_accDefaultAction(object varChild)
        {
            Accessible child;
            int item;
            Resolve(varChild, out child, out item);
            if (child != null)
            {
                return child.get_accDefaultAction(0);
            }
            if (item >= 0)
            {
                return "Double Click";
            }
            return !_client ? null : UI(() => Control is Button ? "Press"
                : Control is CheckBox ? (((CheckBox)Control).Checked ? "Uncheck" : "Check")
                : Control is RadioButton ? "Check"
                : Control is ComboBox ? (((ComboBox)Control).DroppedDown ? "Close" : "Open")
                : null);
        }

        /// <summary>
        /// A button is clicked and a list item double-clicked at its middle (the messages are
        /// posted, so the call returns at once); a combo box opens or closes.
        /// </summary>
        public void accDoDefaultAction(object varChild)
        {
            Accessible child;
            int item;
            Resolve(varChild, out child, out item);
            if (child != null)
            {
                child.accDoDefaultAction(0);
                return;
            }
            string action = get_accDefaultAction(varChild);
            if (action == null)
            {
                throw new COMException("No default action", DISP_E_MEMBERNOTFOUND);
            }
            ComboBox comboBox = Control as ComboBox;
            if (comboBox != null)
            {
                UI(() =>
                {
                    if (item >= 0)
                    {
                        comboBox.SelectedIndex = item;
                    }
                    else
                    {
                        comboBox.DroppedDown = !comboBox.DroppedDown;
                    }
                    return true;
                });
                return;
            }
            Rectangle rect = UI(() => item >= 0 ? ((ListBox)Control).GetItemRectangle(item) : Control.ClientRectangle);
            IntPtr point = (IntPtr)((rect.Left + rect.Width / 2) | (rect.Top + rect.Height / 2) << 16);
            Windows.PostMessage(Control.Handle, WM_LBUTTONDOWN, (IntPtr)1, point);
            Windows.PostMessage(Control.Handle, WM_LBUTTONUP, IntPtr.Zero, point);
            if (item >= 0)
            {
                Windows.PostMessage(Control.Handle, WM_LBUTTONDBLCLK, (IntPtr)1, point);
                Windows.PostMessage(Control.Handle, WM_LBUTTONUP, IntPtr.Zero, point);
            }
        }

        /// <summary>
        /// SELFLAG_TAKEFOCUS activates the window's form and focuses the control (an item: its
        /// list); the selection flags select only this item, add it or remove it.
        /// </summary>
        public void accSelect(int flagsSelect, object varChild)
        {
            Accessible child;
            int item;
            Resolve(varChild, out child, out item);
            if (child != null)
            {
                child.accSelect(flagsSelect, 0);
                return;
            }
            if ((flagsSelect & SELFLAG_TAKEFOCUS) != 0)
            {
                Windows.SetActiveWindow(Control.Handle);
                UI(() => Control.Focus());
            }
            if (item < 0)
            {
                return;
            }
            UI(() =>
            {
                ListBox listBox = Control as ListBox;
                if (listBox == null)
                {
                    if ((flagsSelect & (SELFLAG_TAKESELECTION | SELFLAG_ADDSELECTION)) != 0)
                    {
                        ((ComboBox)Control).SelectedIndex = item;
                    }
                    return true;
                }
                if ((flagsSelect & SELFLAG_TAKESELECTION) != 0 && listBox.SelectionMode != SelectionMode.One)
                {
                    listBox.ClearSelected();
                }
                if ((flagsSelect & (SELFLAG_TAKESELECTION | SELFLAG_ADDSELECTION)) != 0)
                {
                    listBox.SetSelected(item, true);
                }
                if ((flagsSelect & SELFLAG_REMOVESELECTION) != 0)
                {
                    listBox.SetSelected(item, false);
                }
                return true;
            });
        }

        /// <summary>
        /// The screen rectangle: the window's, the client area's, or the item's (none for the
        /// items of a combo box, whose list is not shown).
        /// </summary>
        public void accLocation(out int pxLeft, out int pyTop, out int pcxWidth, out int pcyHeight, object varChild)
        {
            Accessible child;
            int item;
            Resolve(varChild, out child, out item);
            if (child != null)
            {
                child.accLocation(out pxLeft, out pyTop, out pcxWidth, out pcyHeight, 0);
                return;
            }
            Rectangle rect = !_client ? Windows.GetWindowRect(Control.Handle) ?? Rectangle.Empty
                : UI(() => item < 0 ? Control.RectangleToScreen(Control.ClientRectangle)
                    : Control is ListBox ? Control.RectangleToScreen(((ListBox)Control).GetItemRectangle(item))
                    : Rectangle.Empty);
            pxLeft = rect.Left;
            pyTop = rect.Top;
            pcxWidth = rect.Width;
            pcyHeight = rect.Height;
        }

        /// <summary>
        /// This throws, so COM callers get E_NOTIMPL, whereas oleacc moves between siblings,
        /// children, and the window and client objects.
        /// </summary>
        public object accNavigate(int navDir, object varStart)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The window object answers its client object inside the client area and itself (0) in
        /// the rest of the window; the client object answers the child window there, else the
        /// item there, else itself; outside, nothing.
        /// </summary>
        public object accHitTest(int xLeft, int yTop)
        {
            Point point = new Point(xLeft, yTop);
            if (!_client)
            {
                Rectangle window = Windows.GetWindowRect(Control.Handle) ?? Rectangle.Empty;
                return UI(() => Control.RectangleToScreen(Control.ClientRectangle).Contains(point) ? Of(Control, true) : window.Contains(point) ? (object)0 : null);
            }
            foreach (Control child in ChildWindows())
            {
                Rectangle? rect = Windows.GetWindowRect(child.Handle);
                if (rect != null && rect.Value.Contains(point) && UI(() => child.Visible))
                {
                    return Of(child, false);
                }
            }
            int item = UI(() => Control is ListBox ? ((ListBox)Control).IndexFromPoint(Control.PointToClient(point)) : -1);
            if (item >= 0)
            {
                return ItemId(item);
            }
            return UI(() => Control.RectangleToScreen(Control.ClientRectangle).Contains(point)) ? (object)0 : null;
        }

        public void set_accName(object varChild, string pszName)
        {
            throw new NotImplementedException();
        }

        public void set_accValue(object varChild, string pszValue)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The child ids of a selection of several items.
        /// </summary>
        private sealed class Selection : IEnumVARIANT
        {
            private readonly object[] _items;
            private int _next;

            public Selection(object[] items)
            {
                _items = items;
            }

            public int Next(int celt, object[] rgVar, IntPtr pceltFetched)
            {
                int fetched = 0;
                while (fetched < celt && _next < _items.Length)
                {
                    rgVar[fetched++] = _items[_next++];
                }
                if (pceltFetched != IntPtr.Zero)
                {
                    Marshal.WriteInt32(pceltFetched, fetched);
                }
                return fetched == celt ? 0 : 1;
            }

            public int Skip(int celt)
            {
                _next = Math.Min(_items.Length, _next + celt);
                return _next < _items.Length ? 0 : 1;
            }

            public int Reset()
            {
                _next = 0;
                return 0;
            }

            public IEnumVARIANT Clone()
            {
                return new Selection(_items) { _next = _next };
            }
        }
    }
}
