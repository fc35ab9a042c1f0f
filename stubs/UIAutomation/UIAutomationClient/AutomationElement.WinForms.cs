// Stand-in for Windows' UIAutomationClient.dll under Mono: how an AutomationElement answers from the
// WinForms controls open in this process. A control is an element with a window; the items of a
// ListBox, the list of a ComboBox and its items, and the rows and cells of a DataGridView are
// windowless elements. Every read and change runs on the control's UI thread.
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;

namespace System.Windows.Automation
{
    public sealed partial class AutomationElement
    {
        /// <summary>
        /// The desktop's window handle, the value Windows usually gives it; the Win32 stand-in's
        /// GetDesktopWindow answers the same.
        /// </summary>
        internal const int DesktopHandle = 0x10010;

        private static readonly PropertyInfo createParams = typeof(Control).GetProperty("CreateParams", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly int processId = Process.GetCurrentProcess().Id;

        internal enum Kind
        {
            Desktop,
            Window,
            Item,
            ComboList,
            Row,
            Cell
        }

        private readonly Kind _kind;
        // The control, or for a windowless element the ListBox, ComboBox or DataGridView that holds
        // it; null for the desktop.
        private readonly Control _control;
        // The item or row.
        private readonly int _index;
        // The cell's column.
        private readonly int _column;

        private AutomationElement(Kind kind, Control control, int index, int column)
        {
            _kind = kind;
            _control = control;
            _index = index;
            _column = column;
        }

        internal Control Control
        {
            get { return _control; }
        }

        internal int Index
        {
            get { return _index; }
        }

        internal int Column
        {
            get { return _column; }
        }

        internal bool IsDesktop
        {
            get { return _kind == Kind.Desktop; }
        }

        /// <summary>
        /// Runs the function on the UI thread of the element's control, after checking that the
        /// element is still there (ElementNotAvailableException otherwise).
        /// </summary>
        internal T Run<T>(Func<T> function)
        {
            if (_control == null)
            {
                return function();
            }
            if (_control.IsDisposed || !_control.IsHandleCreated)
            {
                throw new ElementNotAvailableException();
            }
            Func<T> onUiThread = () =>
            {
                if (!Exists())
                {
                    throw new ElementNotAvailableException();
                }
                return function();
            };
            if (!_control.InvokeRequired)
            {
                return onUiThread();
            }
            try
            {
                return (T)_control.Invoke(onUiThread);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        internal void Run(Action action)
        {
            Run<object>(() =>
            {
                action();
                return null;
            });
        }

        private bool Exists()
        {
            switch (_kind)
            {
                case Kind.Window:
                    return !_control.IsDisposed;
                case Kind.Item:
                    return _index < Items().Count;
                case Kind.Row:
                    return _index < ((DataGridView)_control).RowCount;
                case Kind.Cell:
                    return _index < ((DataGridView)_control).RowCount && _column < ((DataGridView)_control).ColumnCount;
                default:
                    return true;
            }
        }

        private IList Items()
        {
            return _control is ListBox ? (IList)((ListBox)_control).Items : ((ComboBox)_control).Items;
        }

        internal List<AutomationElement> GetChildren()
        {
            return Run(() =>
            {
                List<AutomationElement> children = new List<AutomationElement>();
                switch (_kind)
                {
                    case Kind.Desktop:
                        // The desktop's children are only the visible top-level forms of this
                        // process in this stub, unlike Windows' UI Automation, where the desktop
                        // also holds the top-level windows of every other process.
                        foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                        {
                            AutomationElement child = new AutomationElement(Kind.Window, form, 0, 0);
                            try
                            {
                                if (child.Run(() => form.Visible && form.TopLevel))
                                {
                                    children.Add(child);
                                }
                            }
                            catch (ElementNotAvailableException)
                            {
                                // A form not shown yet, or closed meanwhile, is no window of the desktop.
                            }
                        }
                        break;
                    case Kind.Window:
                        if (_control is ListBox)
                        {
                            AddItems(children, Kind.Item, Items().Count);
                        }
                        else if (_control is ComboBox)
                        {
                            children.Add(new AutomationElement(Kind.ComboList, _control, 0, 0));
                        }
                        else if (_control is DataGridView)
                        {
                            AddItems(children, Kind.Row, ((DataGridView)_control).RowCount);
                            children.RemoveAll(row => !((DataGridView)_control).Rows[row._index].Visible);
                        }
                        foreach (Control control in _control.Controls)
                        {
                            if (control.Visible)
                            {
                                children.Add(new AutomationElement(Kind.Window, control, 0, 0));
                            }
                        }
                        break;
                    case Kind.ComboList:
                        AddItems(children, Kind.Item, Items().Count);
                        break;
                    case Kind.Row:
                        foreach (DataGridViewColumn column in ((DataGridView)_control).Columns)
                        {
                            if (column.Visible)
                            {
                                children.Add(new AutomationElement(Kind.Cell, _control, _index, column.Index));
                            }
                        }
                        break;
                }
                return children;
            });
        }

        private void AddItems(List<AutomationElement> children, Kind kind, int count)
        {
            for (int i = 0; i < count; i++)
            {
                children.Add(new AutomationElement(kind, _control, i, 0));
            }
        }

        internal AutomationElement GetParent()
        {
            return Run(() =>
            {
                switch (_kind)
                {
                    case Kind.Window:
                        return _control.Parent == null ? RootElement : new AutomationElement(Kind.Window, _control.Parent, 0, 0);
                    case Kind.Item:
                        return _control is ComboBox ? new AutomationElement(Kind.ComboList, _control, 0, 0) : new AutomationElement(Kind.Window, _control, 0, 0);
                    case Kind.ComboList:
                    case Kind.Row:
                        return new AutomationElement(Kind.Window, _control, 0, 0);
                    case Kind.Cell:
                        return new AutomationElement(Kind.Row, _control, _index, 0);
                    default:
                        return null;
                }
            });
        }

        private object ReadProperty(AutomationProperty property)
        {
            if (property == NameProperty)
            {
                return GetName();
            }
            if (property == AutomationIdProperty)
            {
                return _kind == Kind.Window ? _control.Name : "";
            }
            if (property == ClassNameProperty)
            {
                return _kind == Kind.Desktop ? "#32769" : _kind == Kind.Window ? ((CreateParams)createParams.GetValue(_control, null)).ClassName : "";
            }
            if (property == ControlTypeProperty)
            {
                return GetControlType();
            }
            if (property == NativeWindowHandleProperty)
            {
                return _kind == Kind.Desktop ? DesktopHandle : _kind == Kind.Window ? _control.Handle.ToInt32() : 0;
            }
            if (property == ProcessIdProperty)
            {
                return processId;
            }
            if (property == BoundingRectangleProperty)
            {
                return GetBounds();
            }
            // Any property other than these seven gives NotSupported in this stub, unlike Windows'
            // UI Automation, which also answers others such as IsEnabled for such elements.
            return NotSupported;
        }

        /// <summary>
        /// AccessibleName, else the caption of a control that shows one; items by their text, rows
        /// and cells as WinForms names them.
        /// </summary>
        private string GetName()
        {
            switch (_kind)
            {
                case Kind.Desktop:
                    return "Desktop";
                case Kind.Window:
                    if (!String.IsNullOrEmpty(_control.AccessibleName))
                    {
                        return _control.AccessibleName;
                    }
                    return _control is Form || _control is ButtonBase || _control is Label || _control is GroupBox ? _control.Text : "";
                case Kind.Item:
                    return ((ListControl)_control).GetItemText(Items()[_index]);
                case Kind.Row:
                    return "Row " + _index;
                case Kind.Cell:
                    return ((DataGridView)_control).Columns[_column].HeaderText + " Row " + _index;
                default:
                    return "";
            }
        }

        private ControlType GetControlType()
        {
            switch (_kind)
            {
                case Kind.Item:
                    return ControlType.ListItem;
                case Kind.ComboList:
                    return ControlType.List;
                case Kind.Row:
                    return ControlType.Custom;
                case Kind.Cell:
                    return ControlType.DataItem;
                case Kind.Desktop:
                    return ControlType.Pane;
            }
            Control c = _control;
            return c is Form ? ControlType.Window
                : c is CheckBox ? ControlType.CheckBox
                : c is RadioButton ? ControlType.RadioButton
                : c is ButtonBase ? ControlType.Button
                : c is RichTextBox ? ControlType.Document
                : c is TextBoxBase ? ControlType.Edit
                : c is Label ? ControlType.Text
                : c is ListBox ? ControlType.List
                : c is ComboBox ? ControlType.ComboBox
                : c is DataGridView ? ControlType.Table
                : c is GroupBox ? ControlType.Group
                : c is ScrollBar ? ControlType.ScrollBar
                : ControlType.Pane;
        }

        /// <summary>
        /// The screen rectangle. A ComboBox's list and items are placed where its drop-down shows
        /// them, below the box.
        /// </summary>
        internal Rect GetBounds()
        {
            return Run(() =>
            {
                Drawing.Rectangle r;
                switch (_kind)
                {
                    case Kind.Desktop:
                        r = SystemInformation.VirtualScreen;
                        break;
                    case Kind.Window:
                        r = _control.Parent == null ? _control.Bounds : _control.Parent.RectangleToScreen(_control.Bounds);
                        break;
                    case Kind.Row:
                        r = _control.RectangleToScreen(((DataGridView)_control).GetRowDisplayRectangle(_index, false));
                        break;
                    case Kind.Cell:
                        r = _control.RectangleToScreen(((DataGridView)_control).GetCellDisplayRectangle(_column, _index, false));
                        break;
                    default:
                        if (_control is ListBox)
                        {
                            r = _control.RectangleToScreen(((ListBox)_control).GetItemRectangle(_index));
                            break;
                        }
                        Drawing.Rectangle box = _control.Parent.RectangleToScreen(_control.Bounds);
                        int itemHeight = ((ComboBox)_control).ItemHeight;
                        r = _kind == Kind.ComboList
                            ? new Drawing.Rectangle(box.Left, box.Bottom, box.Width, itemHeight * Items().Count)
                            : new Drawing.Rectangle(box.Left, box.Bottom + itemHeight * _index, box.Width, itemHeight);
                        break;
                }
                return new Rect(r.X, r.Y, r.Width, r.Height);
            });
        }

        private AutomationPattern[] SupportedPatterns()
        {
            Control c = _control;
            switch (_kind)
            {
                case Kind.Item:
                    return new[] { SelectionItemPattern.Pattern };
                case Kind.Cell:
                    return new[] { ValuePattern.Pattern };
                case Kind.Window:
                    if (c is CheckBox)
                    {
                        return new[] { TogglePattern.Pattern };
                    }
                    if (c is RadioButton)
                    {
                        return new[] { SelectionItemPattern.Pattern };
                    }
                    if (c is Button)
                    {
                        return new[] { InvokePattern.Pattern };
                    }
                    if (c is TextBoxBase)
                    {
                        return ((TextBoxBase)c).Multiline ? new[] { ValuePattern.Pattern, TextPattern.Pattern } : new[] { ValuePattern.Pattern };
                    }
                    if (c is ComboBox)
                    {
                        return new[] { ValuePattern.Pattern, ExpandCollapsePattern.Pattern };
                    }
                    // A ListBox gets no pattern in this stub, unlike Windows' UI Automation, which
                    // gives a list box SelectionPattern.
                    break;
            }
            return new AutomationPattern[0];
        }
    }
}
