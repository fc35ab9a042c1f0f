using System;
using System.Text;
using System.Windows.Automation;

namespace UIRobotCore
{
    /// <summary>
    /// One step of a selector's "wnd" chain, read from the window: class, title, accessible
    /// name, automation id and dialog control id (0 for a top-level window).
    /// </summary>
    class WindowDescription
    {
        public string cls;
        public string title;
        public string aaname;
        public string ctrlname;
        public int ctrlid;
        public int index;

        public WindowDescription(IntPtr hWnd, bool isTopLevel)
        {
            StringBuilder sb = new StringBuilder(256);
            User32.GetClassName(hWnd, sb, sb.Capacity);
            cls = sb.ToString();

            sb = new StringBuilder(256);
            User32.GetWindowText(hWnd, sb, sb.Capacity);
            title = sb.ToString();

            aaname = DesktopUtils.AAWindowNameWrapper(hWnd);
            try
            {
                ctrlname = AutomationElement.FromHandle(hWnd).Current.AutomationId;
            }
            catch (Exception)
            {
                ctrlname = "";
            }
            ctrlid = isTopLevel ? 0 : User32.GetDlgCtrlID(hWnd);
            index = 0;
        }
    }
}
