// Stands in for the script engine (the host that loads UIRobotCore through COM on Windows), its part
// and no more: it opens the sample application in this process, installs the Windows stand-ins where
// the OS is not Windows, and runs calls on UIRobot read from standard input, one JSON array a line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SampleApp;
using UIRobotCore;

namespace Example
{
    internal static class Program
    {
        private static volatile bool stopped;

        private static readonly List<IUIRobotElement> elements = new List<IUIRobotElement>();

        private static void Main()
        {
            SampleForm form = SampleForm.Open();
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                // The first Ctrl+C stops the running call and the host; a second one ends the process.
                Console.CancelKeyPress += (s, e) =>
                {
                    e.Cancel = !stopped;
                    stopped = true;
                };
                Win32Stub.Desktop.IsStop = () => stopped;
                Win32Stub.Desktop.Install();
            }

            // The library's own console lines go to standard error, the results to standard output.
            TextWriter results = Console.Out;
            Console.SetOut(Console.Error);

            IUIRobot robot = new UIRobot();
            string line;
            while (!stopped && (line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                results.WriteLine(Run(robot, line));
            }

            foreach (IUIRobotElement element in elements)
            {
                element.Dispose();
            }
            form.Invoke(new Action(form.Close));
        }

        /// <summary>
        /// Runs one call, ["robot" or "e1", "Method", args...], and gives the line to print.
        /// </summary>
        private static string Run(IUIRobot robot, string line)
        {
            try
            {
                JArray call = JArray.Parse(line);
                string target = (string)call[0];
                string methodName = (string)call[1];

                object obj;
                Type type;
                if (target == "robot")
                {
                    obj = robot;
                    type = typeof(IUIRobot);
                }
                else
                {
                    int index;
                    if (!target.StartsWith("e") || !int.TryParse(target.Substring(1), out index) || index < 1 || index > elements.Count)
                    {
                        return "error: Example/UnknownTarget no element named " + target;
                    }
                    obj = elements[index - 1];
                    type = typeof(IUIRobotElement);
                }

                MethodInfo method = new[] { type }.Concat(type.GetInterfaces())
                    .Select(t => t.GetMethod(methodName))
                    .FirstOrDefault(m => m != null);
                if (method == null)
                {
                    return "error: Example/UnknownMethod no method " + methodName + " on " + type.Name;
                }

                ParameterInfo[] parameters = method.GetParameters();
                object[] args = new object[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (i + 2 < call.Count)
                    {
                        JToken arg = call[i + 2];
                        args[i] = arg.Type == JTokenType.Null ? null : arg.ToObject(parameters[i].ParameterType);
                    }
                    else
                    {
                        args[i] = parameters[i].DefaultValue;
                    }
                }

                object result = method.Invoke(obj, args);
                if (result == null)
                {
                    return "null";
                }
                if (result is IUIRobotElement)
                {
                    return Name((IUIRobotElement)result);
                }
                if (result is IUIRobotElement[])
                {
                    return JsonConvert.SerializeObject(((IUIRobotElement[])result).Select(Name).ToArray());
                }
                if (result is string)
                {
                    return (string)result;
                }
                return JsonConvert.SerializeObject(result);
            }
            catch (Exception ex)
            {
                if (ex is TargetInvocationException && ex.InnerException != null)
                {
                    ex = ex.InnerException;
                }
                return "error: " + ex.Source + " " + ex.Message;
            }
        }

        private static string Name(IUIRobotElement element)
        {
            elements.Add(element);
            return "e" + elements.Count;
        }
    }
}
