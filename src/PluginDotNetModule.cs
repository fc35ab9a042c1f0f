using System;
using System.Linq;
using System.Reflection;

namespace UIRobotCore
{
    /// <summary>
    /// A plugin module in a .NET assembly: the public class of the assembly that has the plugin
    /// functions (see PluginModule) serves them.
    /// </summary>
    class PluginDotNetModule : PluginModule
    {
        private readonly object _plugin;

        public PluginDotNetModule(string[] keyClasses, string[] mixedModeClasses, string processFilter, string selectorField, string moduleFileName)
            : base(keyClasses, mixedModeClasses, processFilter, selectorField, moduleFileName)
        {
            Type type = Assembly.LoadFrom(moduleFileName).GetExportedTypes()
                .First(t => t.GetMethod("ElementCacheIdFromSelector") != null);
            _plugin = Activator.CreateInstance(type);
        }

        protected override string Call(string function, IntPtr hWnd, params object[] args)
        {
            try
            {
                return (string)_plugin.GetType().GetMethod(function).Invoke(_plugin, new object[] { hWnd }.Concat(args).ToArray());
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }
    }
}
