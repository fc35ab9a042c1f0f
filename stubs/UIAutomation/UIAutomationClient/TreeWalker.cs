// Stand-in for Windows' UIAutomationClient.dll under Mono: TreeWalker. Every element here is a
// control and content element, so the raw, control and content views are the same tree.
namespace System.Windows.Automation
{
    public sealed class TreeWalker
    {
        public static readonly TreeWalker RawViewWalker = new TreeWalker(Condition.TrueCondition);
        public static readonly TreeWalker ControlViewWalker = new TreeWalker(Condition.TrueCondition);
        public static readonly TreeWalker ContentViewWalker = new TreeWalker(Condition.TrueCondition);

        private readonly Condition _condition;

        public TreeWalker(Condition condition)
        {
            _condition = condition;
        }

        /// <summary>
        /// The nearest ancestor that meets the condition; the desktop is in every view. Null for
        /// the desktop.
        /// </summary>
        public AutomationElement GetParent(AutomationElement element)
        {
            AutomationElement parent = element.GetParent();
            while (parent != null && !parent.IsDesktop && !_condition.Matches(parent))
            {
                parent = parent.GetParent();
            }
            return parent;
        }

        /// <summary>
        /// The element itself when it meets the condition, else its parent in this view.
        /// </summary>
        public AutomationElement Normalize(AutomationElement element)
        {
            return _condition.Matches(element) ? element : GetParent(element);
        }
    }
}
