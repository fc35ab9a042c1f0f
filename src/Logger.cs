using System;
using System.Diagnostics;

namespace UIRobotCore
{
    /// <summary>
    /// The process-wide log: debug and error lines with the tag of the class that writes them.
    /// </summary>
    public class Logger
    {
        public static readonly Logger Instance = new Logger();

        private Logger()
        {
        }

        public void D(string tag, string message)
        {
            Trace.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " D/" + tag + ": " + message);
        }

        public void E(string tag, string message)
        {
            Trace.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " E/" + tag + ": " + message);
        }
    }
}
