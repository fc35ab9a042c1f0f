using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using Accessibility;

namespace UIRobotCore
{
    /// <summary>
    /// An MSAA object: an IAccessible and a child id (0 for the object itself, otherwise a simple
    /// child that the IAccessible answers for). Children, parent and hit tests are read through the
    /// IAccessible itself, so no VARIANT crosses a P/Invoke.
    /// </summary>
    class SystemAccessibleObject : IDisposable
    {
        private static readonly Guid IID_IAccessible = new Guid("618736E0-3C3D-11CF-810C-00AA00389B71");

        private IAccessible _iacc;
        private readonly int _childID;

        public SystemAccessibleObject(IAccessible iacc, int childID)
        {
            if (iacc == null)
            {
                throw new ArgumentNullException("iacc");
            }
            _iacc = iacc;
            _childID = childID;
        }

        public static SystemAccessibleObject FromWindow(IntPtr hWnd, AccessibleObjectID idObject)
        {
            IAccessible iacc;
            Guid iid = IID_IAccessible;
            Marshal.ThrowExceptionForHR(Oleacc.AccessibleObjectFromWindow(hWnd, (uint)idObject, ref iid, out iacc));
            return new SystemAccessibleObject(iacc, 0);
        }

        /// <summary>
        /// The object at a screen point: from the window object of the window there, hit tests go
        /// down while they answer a child object.
        /// </summary>
        public static SystemAccessibleObject FromPoint(int x, int y)
        {
            SystemAccessibleObject sao = FromWindow(User32.WindowFromPhysicalPoint(new User32.POINT(x, y)), AccessibleObjectID.OBJID_WINDOW);
            while (true)
            {
                object hit = sao._iacc.accHitTest(x, y);
                IAccessible child = hit as IAccessible;
                if (child != null && child != sao._iacc)
                {
                    sao = new SystemAccessibleObject(child, 0);
                }
                else if (hit is int)
                {
                    return new SystemAccessibleObject(sao._iacc, (int)hit);
                }
                else
                {
                    return sao;
                }
            }
        }

        public IAccessible IAccessible
        {
            get { return _iacc; }
        }

        public int ChildID
        {
            get { return _childID; }
        }

        public SystemAccessibleObject Parent
        {
            get
            {
                if (_childID != 0)
                {
                    return new SystemAccessibleObject(_iacc, 0);
                }
                IAccessible parent = _iacc.accParent as IAccessible;
                return parent == null ? null : new SystemAccessibleObject(parent, 0);
            }
        }

        public IntPtr Window
        {
            get
            {
                IntPtr hWnd;
                Marshal.ThrowExceptionForHR(Oleacc.WindowFromAccessibleObject(_iacc, out hWnd));
                return hWnd;
            }
        }

        public object Role
        {
            get { return _iacc.get_accRole(_childID); }
        }

        /// <summary>
        /// The role as a number, 0 for a role given as text.
        /// </summary>
        public int RoleIndex
        {
            get
            {
                object role = Role;
                return role is int ? (int)role : 0;
            }
        }

        public string Name
        {
            get { return _iacc.get_accName(_childID); }
        }

        public string Value
        {
            get { return _iacc.get_accValue(_childID); }
        }

        public int State
        {
            get { return Convert.ToInt32(_iacc.get_accState(_childID)); }
        }

        /// <summary>
        /// The screen rectangle.
        /// </summary>
        public Rect Location
        {
            get
            {
                int left, top, width, height;
                _iacc.accLocation(out left, out top, out width, out height, _childID);
                return new Rect(left, top, width, height);
            }
        }

        /// <summary>
        /// Child ids 1..accChildCount: a child that get_accChild answers with an object is that
        /// object; any other is a simple child of this one. A simple child has no children.
        /// </summary>
        public SystemAccessibleObject[] Children
        {
            get
            {
                List<SystemAccessibleObject> children = new List<SystemAccessibleObject>();
                if (_childID != 0)
                {
                    return children.ToArray();
                }
                int count = _iacc.accChildCount;
                for (int i = 1; i <= count; i++)
                {
                    IAccessible child = null;
                    try
                    {
                        child = _iacc.get_accChild(i) as IAccessible;
                    }
                    catch (ArgumentException)
                    {
                    }
                    children.Add(child != null ? new SystemAccessibleObject(child, 0) : new SystemAccessibleObject(_iacc, i));
                }
                return children.ToArray();
            }
        }

        /// <summary>
        /// accSelection answers nothing, one child id, one object, or an enumeration of them.
        /// </summary>
        public SystemAccessibleObject[] SelectedObjects
        {
            get
            {
                List<SystemAccessibleObject> selected = new List<SystemAccessibleObject>();
                object selection = _iacc.accSelection;
                IEnumVARIANT items = selection as IEnumVARIANT;
                if (items != null)
                {
                    object[] item = new object[1];
                    while (items.Next(1, item, IntPtr.Zero) == 0)
                    {
                        selected.Add(FromSelection(item[0]));
                    }
                }
                else if (selection != null)
                {
                    selected.Add(FromSelection(selection));
                }
                return selected.ToArray();
            }
        }

        private SystemAccessibleObject FromSelection(object item)
        {
            IAccessible iacc = item as IAccessible;
            return iacc != null ? new SystemAccessibleObject(iacc, 0) : new SystemAccessibleObject(_iacc, (int)item);
        }

        public void DoDefaultAction()
        {
            _iacc.accDoDefaultAction(_childID);
        }

        /// <summary>
        /// The same child of the same object; objects that a server builds anew for each request
        /// count as the same when window, role and place agree.
        /// </summary>
        public bool QuickEquals(SystemAccessibleObject other)
        {
            if (other == null || _childID != other._childID)
            {
                return false;
            }
            if (_iacc == other._iacc)
            {
                return true;
            }
            return Window == other.Window && Equals(Role, other.Role) && Location == other.Location;
        }

        public void Dispose()
        {
            _iacc = null;
        }
    }
}
