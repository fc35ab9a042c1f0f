// Stand-in for Windows' UIAutomationClient.dll under Mono: AutomationElement, an element of the UI
// Automation tree. Its answers come from the WinForms controls open in this process
// (AutomationElement.WinForms.cs).
using System.Collections.Generic;
using System.Windows.Forms;

namespace System.Windows.Automation
{
    public sealed partial class AutomationElement
    {
        public static readonly AutomationProperty BoundingRectangleProperty = AutomationElementIdentifiers.BoundingRectangleProperty;
        public static readonly AutomationProperty ProcessIdProperty = AutomationElementIdentifiers.ProcessIdProperty;
        public static readonly AutomationProperty ControlTypeProperty = AutomationElementIdentifiers.ControlTypeProperty;
        public static readonly AutomationProperty NameProperty = AutomationElementIdentifiers.NameProperty;
        public static readonly AutomationProperty AutomationIdProperty = AutomationElementIdentifiers.AutomationIdProperty;
        public static readonly AutomationProperty ClassNameProperty = AutomationElementIdentifiers.ClassNameProperty;
        public static readonly AutomationProperty NativeWindowHandleProperty = AutomationElementIdentifiers.NativeWindowHandleProperty;
        public static readonly object NotSupported = AutomationElementIdentifiers.NotSupported;

        /// <summary>
        /// The desktop; its children are the visible top-level forms.
        /// </summary>
        public static AutomationElement RootElement
        {
            get { return new AutomationElement(Kind.Desktop, null, 0, 0); }
        }

        public AutomationElementInformation Current
        {
            get { return new AutomationElementInformation(this); }
        }

        public static AutomationElement FromHandle(IntPtr hwnd)
        {
            if (hwnd == (IntPtr)DesktopHandle)
            {
                return RootElement;
            }
            Control control = Control.FromHandle(hwnd);
            if (control == null)
            {
                throw new ElementNotAvailableException();
            }
            return new AutomationElement(Kind.Window, control, 0, 0);
        }

        /// <summary>
        /// The deepest element whose rectangle holds the screen point, going down from the desktop
        /// through the first child (in z-order) that holds it.
        /// </summary>
        public static AutomationElement FromPoint(Point pt)
        {
            AutomationElement found = null;
            AutomationElement next = RootElement;
            while (next != null)
            {
                found = next;
                next = null;
                foreach (AutomationElement child in found.GetChildren())
                {
                    if (child.GetBounds().Contains(pt))
                    {
                        next = child;
                        break;
                    }
                }
            }
            return found;
        }

        public AutomationElement FindFirst(TreeScope scope, Condition condition)
        {
            List<AutomationElement> found = new List<AutomationElement>();
            Find(this, scope, condition, found, true);
            return found.Count > 0 ? found[0] : null;
        }

        public AutomationElementCollection FindAll(TreeScope scope, Condition condition)
        {
            List<AutomationElement> found = new List<AutomationElement>();
            Find(this, scope, condition, found, false);
            return new AutomationElementCollection(found.ToArray());
        }

        /// <summary>
        /// Depth-first, in tree order. The whole walk below a control runs in one call on its UI
        /// thread.
        /// </summary>
        private static void Find(AutomationElement element, TreeScope scope, Condition condition, List<AutomationElement> found, bool firstOnly)
        {
            element.Run(() =>
            {
                // The condition is not checked for null, so a null one fails with
                // NullReferenceException when it is first tested, where UI Automation's FindFirst
                // and FindAll throw ArgumentNullException.
                if ((scope & TreeScope.Element) != 0 && condition.Matches(element))
                {
                    found.Add(element);
                }
                if ((scope & (TreeScope.Children | TreeScope.Descendants)) != 0)
                {
                    TreeScope below = (scope & TreeScope.Descendants) != 0 ? TreeScope.Subtree : TreeScope.Element;
                    foreach (AutomationElement child in element.GetChildren())
                    {
                        if (firstOnly && found.Count > 0)
                        {
                            break;
                        }
                        Find(child, below, condition, found, firstOnly);
                    }
                }
            });
        }

        public object GetCurrentPropertyValue(AutomationProperty property)
        {
            return Run(() => ReadProperty(property));
        }

        public AutomationPattern[] GetSupportedPatterns()
        {
            return Run(() => SupportedPatterns());
        }

        public object GetCurrentPattern(AutomationPattern pattern)
        {
            object patternObject;
            if (!TryGetCurrentPattern(pattern, out patternObject))
            {
                throw new InvalidOperationException("Unsupported Pattern.");
            }
            return patternObject;
        }

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            patternObject = null;
            if (Array.IndexOf(GetSupportedPatterns(), pattern) < 0)
            {
                return false;
            }
            if (pattern == InvokePattern.Pattern)
            {
                patternObject = new InvokePattern(this);
            }
            else if (pattern == TogglePattern.Pattern)
            {
                patternObject = new TogglePattern(this);
            }
            else if (pattern == SelectionItemPattern.Pattern)
            {
                patternObject = new SelectionItemPattern(this);
            }
            else if (pattern == ExpandCollapsePattern.Pattern)
            {
                patternObject = new ExpandCollapsePattern(this);
            }
            else if (pattern == ValuePattern.Pattern)
            {
                patternObject = new ValuePattern(this);
            }
            else
            {
                patternObject = new TextPattern(this);
            }
            return true;
        }

        public void SetFocus()
        {
            // The result of Focus() is dropped, and an element with no control is left alone, so
            // nothing signals a failure here, whereas UI Automation throws
            // InvalidOperationException when the element cannot take the focus.
            Run(() => _control != null && _control.Focus());
        }

        /// <summary>
        /// Equal when they stand for the same control or the same item of it, as UI Automation
        /// compares runtime ids.
        /// </summary>
        public override bool Equals(object obj)
        {
            AutomationElement other = obj as AutomationElement;
            return other != null && other._kind == _kind && other._control == _control
                && other._index == _index && other._column == _column;
        }

        public override int GetHashCode()
        {
            return (int)_kind ^ (_control == null ? 0 : _control.GetHashCode()) ^ (_index << 8) ^ (_column << 20);
        }

        public static bool operator ==(AutomationElement left, AutomationElement right)
        {
            if ((object)left == null)
            {
                return (object)right == null;
            }
            return left.Equals(right);
        }

        public static bool operator !=(AutomationElement left, AutomationElement right)
        {
            return !(left == right);
        }

        public struct AutomationElementInformation
        {
            private readonly AutomationElement _element;

            internal AutomationElementInformation(AutomationElement element)
            {
                _element = element;
            }

            public string Name
            {
                get { return (string)_element.GetCurrentPropertyValue(NameProperty); }
            }

            public string AutomationId
            {
                get { return (string)_element.GetCurrentPropertyValue(AutomationIdProperty); }
            }

            public string ClassName
            {
                get { return (string)_element.GetCurrentPropertyValue(ClassNameProperty); }
            }

            public ControlType ControlType
            {
                get { return (ControlType)_element.GetCurrentPropertyValue(ControlTypeProperty); }
            }

            public int NativeWindowHandle
            {
                get { return (int)_element.GetCurrentPropertyValue(NativeWindowHandleProperty); }
            }

            public int ProcessId
            {
                get { return (int)_element.GetCurrentPropertyValue(ProcessIdProperty); }
            }

            public Rect BoundingRectangle
            {
                get { return (Rect)_element.GetCurrentPropertyValue(BoundingRectangleProperty); }
            }
        }
    }
}
