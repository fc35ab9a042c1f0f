using Microsoft.Win32;

namespace UIRobotCore
{
    /// <summary>
    /// Whether the session is locked, kept from the session switch events.
    /// </summary>
    static class ScreenStatus
    {
        public static bool IsLock { get; private set; }

        static ScreenStatus()
        {
            SystemEvents.SessionSwitch += (sender, e) =>
            {
                if (e.Reason == SessionSwitchReason.SessionLock)
                {
                    IsLock = true;
                }
                else if (e.Reason == SessionSwitchReason.SessionUnlock)
                {
                    IsLock = false;
                }
            };
        }
    }
}
