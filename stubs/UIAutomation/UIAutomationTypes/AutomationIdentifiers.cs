// Stand-in for Windows' UIAutomationTypes.dll under Mono: the identifiers of UI Automation
// properties, patterns and control types, with the ids that UIA gives them.
using System.Collections.Generic;

namespace System.Windows.Automation
{
    /// <summary>
    /// Unlike the UIAutomationTypes class, this one does not implement IComparable and has no
    /// CompareTo.
    /// </summary>
    public class AutomationIdentifier
    {
        internal AutomationIdentifier(int id, string programmaticName)
        {
            Id = id;
            ProgrammaticName = programmaticName;
        }

        public int Id { get; }

        public string ProgrammaticName { get; }
    }

    /// <summary>
    /// Unlike UIAutomationTypes, there is no static LookupById here; only ControlType keeps a table
    /// of its ids.
    /// </summary>
    public class AutomationProperty : AutomationIdentifier
    {
        internal AutomationProperty(int id, string programmaticName) : base(id, programmaticName)
        {
        }
    }

    /// <summary>
    /// This also lacks the static LookupById that UIAutomationTypes gives AutomationPattern.
    /// </summary>
    public class AutomationPattern : AutomationIdentifier
    {
        internal AutomationPattern(int id, string programmaticName) : base(id, programmaticName)
        {
        }
    }

    public class ControlType : AutomationIdentifier
    {
        private static readonly Dictionary<int, ControlType> byId = new Dictionary<int, ControlType>();

        public static readonly ControlType Button = new ControlType(50000, "Button");
        public static readonly ControlType Calendar = new ControlType(50001, "Calendar");
        public static readonly ControlType CheckBox = new ControlType(50002, "CheckBox");
        public static readonly ControlType ComboBox = new ControlType(50003, "ComboBox");
        public static readonly ControlType Edit = new ControlType(50004, "Edit");
        public static readonly ControlType Hyperlink = new ControlType(50005, "Hyperlink");
        public static readonly ControlType Image = new ControlType(50006, "Image");
        public static readonly ControlType ListItem = new ControlType(50007, "ListItem");
        public static readonly ControlType List = new ControlType(50008, "List");
        public static readonly ControlType Menu = new ControlType(50009, "Menu");
        public static readonly ControlType MenuBar = new ControlType(50010, "MenuBar");
        public static readonly ControlType MenuItem = new ControlType(50011, "MenuItem");
        public static readonly ControlType ProgressBar = new ControlType(50012, "ProgressBar");
        public static readonly ControlType RadioButton = new ControlType(50013, "RadioButton");
        public static readonly ControlType ScrollBar = new ControlType(50014, "ScrollBar");
        public static readonly ControlType Slider = new ControlType(50015, "Slider");
        public static readonly ControlType Spinner = new ControlType(50016, "Spinner");
        public static readonly ControlType StatusBar = new ControlType(50017, "StatusBar");
        public static readonly ControlType Tab = new ControlType(50018, "Tab");
        public static readonly ControlType TabItem = new ControlType(50019, "TabItem");
        public static readonly ControlType Text = new ControlType(50020, "Text");
        public static readonly ControlType ToolBar = new ControlType(50021, "ToolBar");
        public static readonly ControlType ToolTip = new ControlType(50022, "ToolTip");
        public static readonly ControlType Tree = new ControlType(50023, "Tree");
        public static readonly ControlType TreeItem = new ControlType(50024, "TreeItem");
        public static readonly ControlType Custom = new ControlType(50025, "Custom");
        public static readonly ControlType Group = new ControlType(50026, "Group");
        public static readonly ControlType Thumb = new ControlType(50027, "Thumb");
        public static readonly ControlType DataGrid = new ControlType(50028, "DataGrid");
        public static readonly ControlType DataItem = new ControlType(50029, "DataItem");
        public static readonly ControlType Document = new ControlType(50030, "Document");
        public static readonly ControlType SplitButton = new ControlType(50031, "SplitButton");
        public static readonly ControlType Window = new ControlType(50032, "Window");
        public static readonly ControlType Pane = new ControlType(50033, "Pane");
        public static readonly ControlType Header = new ControlType(50034, "Header");
        public static readonly ControlType HeaderItem = new ControlType(50035, "HeaderItem");
        public static readonly ControlType Table = new ControlType(50036, "Table");
        public static readonly ControlType TitleBar = new ControlType(50037, "TitleBar");
        public static readonly ControlType Separator = new ControlType(50038, "Separator");

        private ControlType(int id, string name) : base(id, "ControlType." + name)
        {
            byId[id] = this;
        }

        public static ControlType LookupById(int id)
        {
            ControlType type;
            return byId.TryGetValue(id, out type) ? type : null;
        }
    }

    /// <summary>
    /// Only seven properties are defined here. UIAutomationTypes also has many others, such as
    /// IsEnabledProperty and HasKeyboardFocusProperty.
    /// </summary>
    public static class AutomationElementIdentifiers
    {
        public static readonly object NotSupported = new object();
        public static readonly AutomationProperty BoundingRectangleProperty = new AutomationProperty(30001, "AutomationElementIdentifiers.BoundingRectangleProperty");
        public static readonly AutomationProperty ProcessIdProperty = new AutomationProperty(30002, "AutomationElementIdentifiers.ProcessIdProperty");
        public static readonly AutomationProperty ControlTypeProperty = new AutomationProperty(30003, "AutomationElementIdentifiers.ControlTypeProperty");
        public static readonly AutomationProperty NameProperty = new AutomationProperty(30005, "AutomationElementIdentifiers.NameProperty");
        public static readonly AutomationProperty AutomationIdProperty = new AutomationProperty(30011, "AutomationElementIdentifiers.AutomationIdProperty");
        public static readonly AutomationProperty ClassNameProperty = new AutomationProperty(30012, "AutomationElementIdentifiers.ClassNameProperty");
        public static readonly AutomationProperty NativeWindowHandleProperty = new AutomationProperty(30020, "AutomationElementIdentifiers.NativeWindowHandleProperty");
    }

    public static class InvokePatternIdentifiers
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern(10000, "InvokePatternIdentifiers.Pattern");
    }

    /// <summary>
    /// Only Pattern is defined here; UIAutomationTypes also has ValueProperty and
    /// IsReadOnlyProperty in this class.
    /// </summary>
    public static class ValuePatternIdentifiers
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern(10002, "ValuePatternIdentifiers.Pattern");
    }

    public static class ExpandCollapsePatternIdentifiers
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern(10005, "ExpandCollapsePatternIdentifiers.Pattern");
    }

    public static class SelectionItemPatternIdentifiers
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern(10010, "SelectionItemPatternIdentifiers.Pattern");
    }

    public static class TextPatternIdentifiers
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern(10014, "TextPatternIdentifiers.Pattern");
    }

    /// <summary>
    /// Only Pattern is defined here; UIAutomationTypes also has ToggleStateProperty in this class.
    /// </summary>
    public static class TogglePatternIdentifiers
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern(10015, "TogglePatternIdentifiers.Pattern");
    }
}
