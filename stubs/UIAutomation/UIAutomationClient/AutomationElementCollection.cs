// Stand-in for Windows' UIAutomationClient.dll under Mono: the elements that FindAll returns.
using System.Collections;

namespace System.Windows.Automation
{
    public class AutomationElementCollection : ICollection
    {
        private readonly AutomationElement[] _elements;

        internal AutomationElementCollection(AutomationElement[] elements)
        {
            _elements = elements;
        }

        public AutomationElement this[int index]
        {
            get { return _elements[index]; }
        }

        public int Count
        {
            get { return _elements.Length; }
        }

        public object SyncRoot
        {
            get { return this; }
        }

        public bool IsSynchronized
        {
            get { return false; }
        }

        public void CopyTo(Array array, int index)
        {
            // UI Automation's typed CopyTo(AutomationElement[], int) is absent here.
            _elements.CopyTo(array, index);
        }

        public IEnumerator GetEnumerator()
        {
            return _elements.GetEnumerator();
        }
    }
}
