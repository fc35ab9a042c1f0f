/*
 * Loads a native plugin library when constructed and calls its exported functions by name, with
 * the window handle as the first argument and the script's arguments after it. Strings become
 * BSTRs, booleans 1 or 0 and anything else an int, each passed as one pointer-sized value, and the
 * number of values picks the delegate of that arity. A non-null result is read as a BSTR and
 * freed, and the argument BSTRs are freed after the call whether or not it throws.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace UIRobotCore
{
    /// <summary>
    /// A plugin module in a native library, reached through LoadLibrary/GetProcAddress. Every
    /// argument goes as one pointer-sized value (BSTR, BOOL or int), so one delegate type per
    /// argument count serves all the functions.
    /// </summary>
    class PluginSTDCModule : PluginModule
    {
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate IntPtr Function2(IntPtr a1, IntPtr a2);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate IntPtr Function3(IntPtr a1, IntPtr a2, IntPtr a3);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate IntPtr Function4(IntPtr a1, IntPtr a2, IntPtr a3, IntPtr a4);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate IntPtr Function5(IntPtr a1, IntPtr a2, IntPtr a3, IntPtr a4, IntPtr a5);

        /// <summary>
        /// Indexed by the value count with the handle included, so a call takes one to four script
        /// arguments: two arguments make three values and pick Function3.
        /// </summary>
        private static readonly Type[] FunctionTypes = { null, null, typeof(Function2), typeof(Function3), typeof(Function4), typeof(Function5) };

        private readonly IntPtr _hLib;

        public PluginSTDCModule(string[] keyClasses, string[] mixedModeClasses, string processFilter, string selectorField, string moduleFileName)
            : base(keyClasses, mixedModeClasses, processFilter, selectorField, moduleFileName)
        {
            _hLib = Kernel32.LoadLibrary(moduleFileName);
            if (_hLib == IntPtr.Zero)
            {
                throw new DllNotFoundException(moduleFileName);
            }
        }

        protected override string Call(string function, IntPtr hWnd, params object[] args)
        {
            IntPtr proc = Kernel32.GetProcAddress(_hLib, function);
            if (proc == IntPtr.Zero)
            {
                throw new EntryPointNotFoundException(function);
            }

            // Slot 0 holds the window handle, so script argument i lands in slot i + 1.
            object[] values = new object[args.Length + 1];
            List<IntPtr> bstrs = new List<IntPtr>();
            values[0] = hWnd;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] is string)
                {
                    // This call owns the BSTR and frees it in the finally block once the plugin
                    // returns.
                    IntPtr bstr = Marshal.StringToBSTR((string)args[i]);
                    bstrs.Add(bstr);
                    values[i + 1] = bstr;
                }
                else if (args[i] is bool)
                {
                    values[i + 1] = new IntPtr((bool)args[i] ? 1 : 0);
                }
                else
                {
                    // Any other argument must be a boxed int; the cast throws otherwise.
                    values[i + 1] = new IntPtr((int)args[i]);
                }
            }

            try
            {
                Delegate fn = Marshal.GetDelegateForFunctionPointer(proc, FunctionTypes[values.Length]);
                IntPtr result = (IntPtr)fn.DynamicInvoke(values);
                if (result == IntPtr.Zero)
                {
                    return null;
                }
                // The returned BSTR belongs to the caller, so its text is copied out before it is
                // freed.
                string text = Marshal.PtrToStringBSTR(result);
                Marshal.FreeBSTR(result);
                return text;
            }
            finally
            {
                foreach (IntPtr bstr in bstrs)
                {
                    Marshal.FreeBSTR(bstr);
                }
            }
        }
    }
}
