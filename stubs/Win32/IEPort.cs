// Stand-in for the native helper IEPort.dll / IEPort_x64.dll under Mono on Linux. GetProcAddress
// hands each export out as a delegate of the caller's own delegate type (the type named
// "<export>Delegate", found by reflection), made into a function pointer; the caller's
// Marshal.GetDelegateForFunctionPointer gives that same delegate back, so the call stays managed
// and its object and IAccessible arguments need no marshalling. AAWindowNameStub,
// AAElementSelectItemsStub and AAElementGetText2Stub answer from the WinForms controls; every other
// export answers the nonzero status that hands the call to the caller's own fallback.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Accessibility;
using Newtonsoft.Json.Linq;

namespace Win32Stub
{
    internal static class IEPort
    {
        private static readonly Dictionary<string, Delegate> Exports = new Dictionary<string, Delegate>();

        internal static IntPtr GetProcAddress(string name)
        {
            lock (Exports)
            {
                Delegate export;
                if (!Exports.TryGetValue(name, out export))
                {
                    Type type = AppDomain.CurrentDomain.GetAssemblies()
                        .Where(a => !a.GlobalAssemblyCache && !a.IsDynamic)
                        .SelectMany(TypesOf)
                        .FirstOrDefault(t => t.Name == name + "Delegate" && t.IsSubclassOf(typeof(Delegate)));
                    if (type == null)
                    {
                        return IntPtr.Zero;
                    }
                    MethodInfo implementation = typeof(IEPort).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);
                    export = implementation != null ? Delegate.CreateDelegate(type, implementation) : Failing(type);
                    Exports[name] = export;
                }
                return Marshal.GetFunctionPointerForDelegate(export);
            }
        }

        /// <summary>
        /// The types of an assembly that load (a test host holds assemblies whose types do not all
        /// load).
        /// </summary>
        private static IEnumerable<Type> TypesOf(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        /// <summary>
        /// A delegate of the given type that clears its out arguments and answers 1.
        /// </summary>
        private static Delegate Failing(Type type)
        {
            ParameterExpression[] parameters = type.GetMethod("Invoke").GetParameters()
                .Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            List<Expression> body = parameters.Where(p => p.IsByRef)
                .Select(p => (Expression)Expression.Assign(p, Expression.Default(p.Type))).ToList();
            body.Add(Expression.Constant(1));
            return Expression.Lambda(type, Expression.Block(body), parameters).Compile();
        }

        /// <summary>
        /// The accessible name of the window's window object.
        /// </summary>
        private static int AAWindowNameStub(IntPtr hWnd, out string pName)
        {
            Control c = Windows.ControlOf(hWnd);
            pName = c == null ? null : Accessible.Of(c, false).get_accName(0);
            return c == null ? 1 : 0;
        }

        /// <summary>
        /// The window text of the object's window.
        /// </summary>
        private static int AAElementGetText2Stub(IntPtr hWnd, IAccessible pAcc, object vChild, out string pText2)
        {
            Accessible acc = pAcc as Accessible;
            pText2 = acc == null ? null : Windows.GetWindowText(acc.Control.Handle);
            return acc == null ? 1 : 0;
        }

        /// <summary>
        /// Selects the items of the object's list box or combo box (an item's object is its list's)
        /// that items names: one item or a JSON array of them, by text (iMode 0), index (1) or
        /// value (2). A list box that selects many gets exactly those; naming none changes nothing.
        /// </summary>
        private static int AAElementSelectItemsStub(IntPtr hWnd, IAccessible pAcc, object vChild, string items, int iMode)
        {
            Accessible acc = pAcc as Accessible;
            ListControl list = acc == null ? null : acc.Control as ListControl;
            if (list == null)
            {
                return 1;
            }
            List<string> wanted = items.TrimStart().StartsWith("[") ? JArray.Parse(items).Select(t => (string)t).ToList() : new List<string> { items };
            return Windows.OnUI(list, () =>
            {
                List<int> indexes = Enumerable.Range(0, Accessible.ItemsOf(list).Count)
                    .Where(i => wanted.Contains(iMode == 1 ? i.ToString() : iMode == 2 ? Accessible.ItemValue(list, i) : Accessible.ItemText(list, i)))
                    .ToList();
                ListBox listBox = list as ListBox;
                if (indexes.Count > 0 && listBox != null && listBox.SelectionMode != SelectionMode.One && listBox.SelectionMode != SelectionMode.None)
                {
                    listBox.ClearSelected();
                    indexes.ForEach(i => listBox.SetSelected(i, true));
                }
                else if (indexes.Count > 0)
                {
                    list.SelectedIndex = indexes[0];
                }
                return indexes.Count > 0 ? 0 : 1;
            });
        }
    }
}
