using System;

namespace UIRobotCore
{
    /// <summary>
    /// A plugin module loaded from support/&lt;name&gt;/config.json. It serves the elements of the
    /// windows whose class matches one of KeyClasses, in the processes named by ProcessFilter,
    /// when a selector carries the field SelectorField.
    ///
    /// The contract with a plugin: each method below is a function of the plugin with the same
    /// name and parameters (the window handle, then strings, ints and bools) that returns JSON
    /// text, or a plain element id where the caller reads an id (ElementCacheIdFromSelector,
    /// ElementCacheIdFromPoint, GetElementParentId). A native ("stdc") module exports the
    /// functions with the stdcall convention, strings as BSTRs and bools as BOOLs, and returns a
    /// BSTR that the caller frees; a .NET ("dotnet") module has a public class with these
    /// methods, taking the handle as IntPtr.
    /// </summary>
    abstract class PluginModule
    {
        public string[] KeyClasses { get; private set; }
        public string ProcessFilter { get; private set; }
        public string SelectorField { get; private set; }

        protected PluginModule(string[] keyClasses, string[] mixedModeClasses, string processFilter, string selectorField, string moduleFileName)
        {
            KeyClasses = keyClasses;
            ProcessFilter = processFilter;
            SelectorField = selectorField;
        }

        /// <summary>
        /// Calls the plugin's function of that name with the handle and the arguments.
        /// </summary>
        protected abstract string Call(string function, IntPtr hWnd, params object[] args);

        public string ElementCacheIdFromSelector(IntPtr hWnd, string selector) { return Call("ElementCacheIdFromSelector", hWnd, selector); }
        public string ElementCacheIdFromPoint(IntPtr hWnd, int x, int y, int x2, int y2) { return Call("ElementCacheIdFromPoint", hWnd, x, y, x2, y2); }
        public string GetRectangleFromElem(IntPtr hWnd, string id) { return Call("GetRectangleFromElem", hWnd, id); }
        public string ScrollIntoView(IntPtr hWnd, string id) { return Call("ScrollIntoView", hWnd, id); }
        public string ClickElement(IntPtr hWnd, string id, bool left) { return Call("ClickElement", hWnd, id, left); }
        public string SetElementFocus(IntPtr hWnd, string id) { return Call("SetElementFocus", hWnd, id); }
        public string SetElementValue(IntPtr hWnd, string id, string value, bool append) { return Call("SetElementValue", hWnd, id, value, append); }
        public string GetElementValue(IntPtr hWnd, string id) { return Call("GetElementValue", hWnd, id); }
        public string GetElementTextInfo(IntPtr hWnd, string id) { return Call("GetElementTextInfo", hWnd, id); }
        public string GetElementSelector(IntPtr hWnd, string id) { return Call("GetElementSelector", hWnd, id); }
        public string GetElementChildren(IntPtr hWnd, string id) { return Call("GetElementChildren", hWnd, id); }
        public string GetElementParentId(IntPtr hWnd, string id) { return Call("GetElementParentId", hWnd, id); }
        public string GetElementChecked(IntPtr hWnd, string id) { return Call("GetElementChecked", hWnd, id); }
        public string SetElementChecked(IntPtr hWnd, string id, bool check, bool notify) { return Call("SetElementChecked", hWnd, id, check, notify); }
        public string GetElementSelectedItems(IntPtr hWnd, string id, int mode) { return Call("GetElementSelectedItems", hWnd, id, mode); }
        public string SetElementSelectedItems(IntPtr hWnd, string id, string items, int mode) { return Call("SetElementSelectedItems", hWnd, id, items, mode); }
        public string GetElementAttribute(IntPtr hWnd, string id, string name) { return Call("GetElementAttribute", hWnd, id, name); }
        public string SetElementAttribute(IntPtr hWnd, string id, string name, string value) { return Call("SetElementAttribute", hWnd, id, name, value); }
        public string GetElementCss(IntPtr hWnd, string id, string name) { return Call("GetElementCss", hWnd, id, name); }
        public string OnExtractDataByPattern(IntPtr hWnd, string id, bool extractTable, string columns) { return Call("OnExtractDataByPattern", hWnd, id, extractTable, columns); }
    }
}
