// Stand-in for Windows' UIAutomationTypes.dll under Mono: the enumerations that callers compile
// in as constants, with the values of the Windows assembly.
namespace System.Windows.Automation
{
    [Flags]
    public enum TreeScope
    {
        Element = 1,
        Children = 2,
        Descendants = 4,
        Parent = 8,
        Ancestors = 16,
        Subtree = Element | Children | Descendants
    }

    public enum ToggleState
    {
        Off = 0,
        On = 1,
        Indeterminate = 2
    }

    public enum ExpandCollapseState
    {
        Collapsed = 0,
        Expanded = 1,
        PartiallyExpanded = 2,
        LeafNode = 3
    }
}

namespace System.Windows.Automation.Text
{
    public enum TextPatternRangeEndpoint
    {
        Start = 0,
        End = 1
    }

    public enum TextUnit
    {
        Character = 0,
        Format = 1,
        Word = 2,
        Line = 3,
        Paragraph = 4,
        Page = 5,
        Document = 6
    }
}
