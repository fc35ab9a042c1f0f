using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Automation;

namespace UIRobotCore
{
    /// <summary>
    /// The element of an "html" selector inside an "Internet Explorer_Server" window, served by
    /// the loaded plugin whose selector field is "html" and whose key classes match the window.
    /// </summary>
    internal class UIRobotHtmlElement : UIRobotPluginTemplateElement
    {
        public UIRobotHtmlElement(AutomationElement ele, string selector) :
            base(HtmlModule(ele.Current.ClassName), ele, selector)
        {
        }

        private static PluginModule HtmlModule(string className)
        {
            return _pluginModules.First(plugin => plugin.SelectorField == "html"
                && plugin.KeyClasses.Any(c => Regex.IsMatch(className, "^" + Regex.Escape(c).Replace("\\*", ".*").Replace("\\?", "."))));
        }
    }
}
