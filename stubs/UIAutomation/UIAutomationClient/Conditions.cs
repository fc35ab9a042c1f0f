// Stand-in for Windows' UIAutomationClient.dll under Mono: the conditions that FindFirst, FindAll
// and TreeWalker test elements with.
using System.Linq;

namespace System.Windows.Automation
{
    public abstract class Condition
    {
        public static readonly Condition TrueCondition = new TrueConditionImpl();

        internal Condition()
        {
        }

        internal abstract bool Matches(AutomationElement element);

        private sealed class TrueConditionImpl : Condition
        {
            internal override bool Matches(AutomationElement element)
            {
                return true;
            }
        }
    }

    public class PropertyCondition : Condition
    {
        private readonly AutomationProperty _property;
        private readonly object _value;

        /// <summary>
        /// No arguments are checked here, whereas UI Automation throws for a null property or for a
        /// value of the wrong type for that property; the value is later compared with Equals
        /// against what the element reports at match time.
        /// </summary>
        public PropertyCondition(AutomationProperty property, object value)
        {
            _property = property;
            _value = value;
        }

        internal override bool Matches(AutomationElement element)
        {
            return Equals(element.GetCurrentPropertyValue(_property), _value);
        }
    }

    public class AndCondition : Condition
    {
        private readonly Condition[] _conditions;

        public AndCondition(params Condition[] conditions)
        {
            if (conditions.Length < 2)
            {
                throw new ArgumentException("AndCondition needs at least two conditions.", "conditions");
            }
            _conditions = conditions;
        }

        internal override bool Matches(AutomationElement element)
        {
            return _conditions.All(c => c.Matches(element));
        }
    }

    public class NotCondition : Condition
    {
        private readonly Condition _condition;

        public NotCondition(Condition condition)
        {
            _condition = condition;
        }

        internal override bool Matches(AutomationElement element)
        {
            return !_condition.Matches(element);
        }
    }
}
