// Stand-in for Windows' UIAutomationTypes.dll under Mono: the exception that UI Automation raises
// for an element whose control is gone.
namespace System.Windows.Automation
{
    [Serializable]
    public class ElementNotAvailableException : SystemException
    {
        public ElementNotAvailableException() : base("The element is not available.")
        {
        }

        public ElementNotAvailableException(string message) : base(message)
        {
        }
    }
}
