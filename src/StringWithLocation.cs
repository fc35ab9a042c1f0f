using System.Windows;

namespace UIRobotCore
{
    /// <summary>
    /// A piece of text shown on screen and its screen rectangle.
    /// </summary>
    class StringWithLocation
    {
        public string str;
        public Rect loc;
    }
}
