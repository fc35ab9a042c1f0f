// Stand-in for Windows' UIAutomationClient.dll under Mono: the control patterns, acting on the
// WinForms control behind the element on its UI thread.
using System.Windows.Automation.Text;
using System.Windows.Forms;

namespace System.Windows.Automation
{
    public class BasePattern
    {
        internal BasePattern(AutomationElement element)
        {
            Element = element;
        }

        internal AutomationElement Element { get; }
    }

    /// <summary>
    /// Buttons.
    /// </summary>
    public class InvokePattern : BasePattern
    {
        public static readonly AutomationPattern Pattern = InvokePatternIdentifiers.Pattern;

        internal InvokePattern(AutomationElement element) : base(element)
        {
        }

        /// <summary>
        /// As in UI Automation, returns at once: the click is posted to the button's UI thread.
        /// </summary>
        public void Invoke()
        {
            // There is no Enabled check and no exception for a disabled button, whereas UI
            // Automation throws ElementNotEnabledException when Invoke is called on a control that
            // is not enabled.
            Button button = (Button)Element.Control;
            Element.Run(() => button.BeginInvoke((MethodInvoker)button.PerformClick));
        }
    }

    /// <summary>
    /// Check boxes.
    /// </summary>
    public class TogglePattern : BasePattern
    {
        public static readonly AutomationPattern Pattern = TogglePatternIdentifiers.Pattern;

        internal TogglePattern(AutomationElement element) : base(element)
        {
        }

        public TogglePatternInformation Current
        {
            get { return new TogglePatternInformation(this); }
        }

        /// <summary>
        /// Off, On, then Indeterminate when the box has three states, as a click goes round them.
        /// </summary>
        public void Toggle()
        {
            CheckBox box = (CheckBox)Element.Control;
            Element.Run(() => box.CheckState = box.CheckState == CheckState.Unchecked ? CheckState.Checked
                : box.CheckState == CheckState.Checked && box.ThreeState ? CheckState.Indeterminate : CheckState.Unchecked);
        }

        public struct TogglePatternInformation
        {
            private readonly TogglePattern _pattern;

            internal TogglePatternInformation(TogglePattern pattern)
            {
                _pattern = pattern;
            }

            public ToggleState ToggleState
            {
                get
                {
                    CheckBox box = (CheckBox)_pattern.Element.Control;
                    return _pattern.Element.Run(() => (ToggleState)(int)box.CheckState);
                }
            }
        }
    }

    /// <summary>
    /// ListBox items, ComboBox items and radio buttons.
    /// </summary>
    public class SelectionItemPattern : BasePattern
    {
        public static readonly AutomationPattern Pattern = SelectionItemPatternIdentifiers.Pattern;

        internal SelectionItemPattern(AutomationElement element) : base(element)
        {
        }

        public SelectionItemPatternInformation Current
        {
            get { return new SelectionItemPatternInformation(this); }
        }

        /// <summary>
        /// Selects the item alone, clearing the others.
        /// </summary>
        public void Select()
        {
            Control control = Element.Control;
            int index = Element.Index;
            Element.Run(() =>
            {
                if (control is RadioButton)
                {
                    ((RadioButton)control).Checked = true;
                }
                else if (control is ComboBox)
                {
                    ((ComboBox)control).SelectedIndex = index;
                }
                else
                {
                    ListBox list = (ListBox)control;
                    if (list.SelectionMode != SelectionMode.One)
                    {
                        list.ClearSelected();
                    }
                    list.SetSelected(index, true);
                }
            });
        }

        /// <summary>
        /// Adds the item to the selection of a multi-select list box.
        /// </summary>
        public void AddToSelection()
        {
            Control control = Element.Control;
            int index = Element.Index;
            Element.Run(() =>
            {
                ListBox list = control as ListBox;
                if (list == null || list.SelectionMode == SelectionMode.One)
                {
                    throw new InvalidOperationException();
                }
                list.SetSelected(index, true);
            });
        }

        public void RemoveFromSelection()
        {
            Control control = Element.Control;
            int index = Element.Index;
            Element.Run(() =>
            {
                if (control is RadioButton)
                {
                    ((RadioButton)control).Checked = false;
                }
                else if (control is ComboBox)
                {
                    if (((ComboBox)control).SelectedIndex == index)
                    {
                        ((ComboBox)control).SelectedIndex = -1;
                    }
                }
                else
                {
                    ((ListBox)control).SetSelected(index, false);
                }
            });
        }

        public struct SelectionItemPatternInformation
        {
            private readonly SelectionItemPattern _pattern;

            internal SelectionItemPatternInformation(SelectionItemPattern pattern)
            {
                _pattern = pattern;
            }

            public bool IsSelected
            {
                get
                {
                    Control control = _pattern.Element.Control;
                    int index = _pattern.Element.Index;
                    return _pattern.Element.Run(() => control is RadioButton ? ((RadioButton)control).Checked
                        : control is ComboBox ? ((ComboBox)control).SelectedIndex == index
                        : ((ListBox)control).GetSelected(index));
                }
            }
        }
    }

    /// <summary>
    /// Combo boxes: their drop-down.
    /// </summary>
    public class ExpandCollapsePattern : BasePattern
    {
        public static readonly AutomationPattern Pattern = ExpandCollapsePatternIdentifiers.Pattern;

        internal ExpandCollapsePattern(AutomationElement element) : base(element)
        {
        }

        public ExpandCollapsePatternInformation Current
        {
            get { return new ExpandCollapsePatternInformation(this); }
        }

        public void Expand()
        {
            ComboBox box = (ComboBox)Element.Control;
            Element.Run(() => box.DroppedDown = true);
        }

        public void Collapse()
        {
            ComboBox box = (ComboBox)Element.Control;
            Element.Run(() => box.DroppedDown = false);
        }

        public struct ExpandCollapsePatternInformation
        {
            private readonly ExpandCollapsePattern _pattern;

            internal ExpandCollapsePatternInformation(ExpandCollapsePattern pattern)
            {
                _pattern = pattern;
            }

            public ExpandCollapseState ExpandCollapseState
            {
                get
                {
                    ComboBox box = (ComboBox)_pattern.Element.Control;
                    return _pattern.Element.Run(() => box.DroppedDown ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed);
                }
            }
        }
    }

    /// <summary>
    /// Text boxes, combo boxes and DataGridView cells.
    /// </summary>
    public class ValuePattern : BasePattern
    {
        public static readonly AutomationPattern Pattern = ValuePatternIdentifiers.Pattern;

        internal ValuePattern(AutomationElement element) : base(element)
        {
        }

        public ValuePatternInformation Current
        {
            get { return new ValuePatternInformation(this); }
        }

        /// <summary>
        /// A read-only text box or cell raises InvalidOperationException; a cell takes the value
        /// converted to its value type.
        /// </summary>
        public void SetValue(string value)
        {
            // Only ReadOnly is checked, not Enabled, so a disabled control still takes the value,
            // where UI Automation throws ElementNotEnabledException; a value that cannot be
            // converted for a cell fails with the exception from Convert.ChangeType.
            Control control = Element.Control;
            int row = Element.Index;
            int column = Element.Column;
            Element.Run(() =>
            {
                if (control is DataGridView)
                {
                    DataGridViewCell cell = ((DataGridView)control).Rows[row].Cells[column];
                    if (cell.ReadOnly)
                    {
                        throw new InvalidOperationException();
                    }
                    cell.Value = cell.ValueType == null || cell.ValueType == typeof(string) ? value : Convert.ChangeType(value, cell.ValueType);
                }
                else
                {
                    if (control is TextBoxBase && ((TextBoxBase)control).ReadOnly)
                    {
                        throw new InvalidOperationException();
                    }
                    control.Text = value;
                }
            });
        }

        public struct ValuePatternInformation
        {
            private readonly ValuePattern _pattern;

            internal ValuePatternInformation(ValuePattern pattern)
            {
                _pattern = pattern;
            }

            public string Value
            {
                get
                {
                    Control control = _pattern.Element.Control;
                    int row = _pattern.Element.Index;
                    int column = _pattern.Element.Column;
                    return _pattern.Element.Run(() => control is DataGridView
                        ? Convert.ToString(((DataGridView)control).Rows[row].Cells[column].FormattedValue)
                        : control.Text);
                }
            }
        }
    }

    /// <summary>
    /// Multi-line text boxes.
    /// </summary>
    public class TextPattern : BasePattern
    {
        public static readonly AutomationPattern Pattern = TextPatternIdentifiers.Pattern;

        internal TextPattern(AutomationElement element) : base(element)
        {
        }

        public TextPatternRange DocumentRange
        {
            get
            {
                Control box = Element.Control;
                return new TextPatternRange(Element, 0, Element.Run(() => box.Text.Length));
            }
        }
    }
}
