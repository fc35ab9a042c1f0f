using System;

namespace UIRobotCore
{
    /// <summary>
    /// An error that the script engine shows. The code (for example "Core/Hung") is the key of
    /// the engine's message; it travels as the exception's Source, which COM hands on to the host.
    /// </summary>
    public class UIRobotException : Exception
    {
        public UIRobotException(string message, string code) : base(message)
        {
            Source = code;
        }
    }
}
