using System.Windows.Automation;

namespace UIRobotCore
{
    /// <summary>
    /// One UI Automation step of a selector's "ctrl" chain: control type id, name and automation
    /// id of the element, and its index among the matching siblings.
    /// </summary>
    class OldControlDescription
    {
        public int cid;
        public string name;
        public string autoId;
        public int index;

        public OldControlDescription(AutomationElement element)
        {
            AutomationElement.AutomationElementInformation current = element.Current;
            cid = current.ControlType.Id;
            name = current.Name;
            autoId = current.AutomationId;
            index = 0;
        }
    }
}
