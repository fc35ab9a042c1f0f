// Stands in for a native ("stdc") browser plugin on Windows: libwebplugin.so (webplugin.c) exports
// the plugin functions and forwards each call here, to an HtmlPlugin whose selector field is "web".
// The view registers this dispatcher into the library when it is created, before the first call.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Browser
{
    internal static class WebPlugin
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr Dispatcher(IntPtr name, IntPtr args);

        private delegate void Registration(Dispatcher dispatcher);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string file, int mode);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlsym(IntPtr handle, string name);

        private static readonly HtmlPlugin Plugin = new HtmlPlugin("web");
        private static Dispatcher _dispatcher;

        /// <summary>
        /// Registers the dispatcher into support/web/libwebplugin.so beside the program, once.
        /// </summary>
        internal static void Register()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "support", "web", "libwebplugin.so");
            if (_dispatcher != null || Environment.OSVersion.Platform == PlatformID.Win32NT || !File.Exists(file))
            {
                return;
            }
            IntPtr register = dlsym(dlopen(file, 2 /* RTLD_NOW */), "webplugin_register");
            _dispatcher = Dispatch;
            ((Registration)Marshal.GetDelegateForFunctionPointer(register, typeof(Registration)))(_dispatcher);
        }

        /// <summary>
        /// Calls the plugin function of that name with the native arguments (the window handle,
        /// then BSTRs, BOOLs and ints by the function's parameters), and answers a BSTR.
        /// </summary>
        private static IntPtr Dispatch(IntPtr name, IntPtr args)
        {
            try
            {
                MethodInfo method = typeof(HtmlPlugin).GetMethod(Marshal.PtrToStringAnsi(name));
                ParameterInfo[] parameters = method.GetParameters();
                object[] values = new object[parameters.Length];
                for (int i = 0; i < values.Length; i++)
                {
                    IntPtr arg = Marshal.ReadIntPtr(args, i * IntPtr.Size);
                    Type type = parameters[i].ParameterType;
                    values[i] = type == typeof(string) ? Marshal.PtrToStringBSTR(arg) : type == typeof(bool) ? (object)(arg != IntPtr.Zero) : type == typeof(int) ? (object)(int)arg : arg;
                }
                string result = (string)method.Invoke(Plugin, values);
                return result == null ? IntPtr.Zero : Marshal.StringToBSTR(result);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return IntPtr.Zero;
            }
        }
    }
}
