using System;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace UIRobotCore
{
    /// <summary>
    /// Enums and helpers shared by the robot and its elements.
    /// </summary>
    public static class Common
    {
        public enum MouseButtonType
        {
            left,
            right,
            middle
        }

        /// <summary>
        /// "all" is the message path's name for a full click.
        /// </summary>
        public enum MouseActionType
        {
            click,
            all = click,
            dbclick,
            down,
            up
        }

        /// <summary>
        /// How input reaches a control: real input, window messages or UI Automation patterns.
        /// </summary>
        public enum SimulateModel
        {
            SIMULATE,
            MESSAGE,
            UIA
        }

        public enum MouseCursorPosition
        {
            Center,
            TopLeft,
            TopRight,
            BottomLeft,
            BottomRight
        }

        public enum TextMatchRule
        {
            instr,
            regex
        }

        public enum SelectionModel
        {
            text,
            index,
            value
        }

        public enum KeyboardKeycode
        {
            VK_BACK = 8
        }

        /// <summary>
        /// Escapes backslash, CR, LF and TAB so that a name can be stored in a selector.
        /// </summary>
        public static string Encode(string s)
        {
            if (s == null)
            {
                return null;
            }
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// The inverse of Encode.
        /// </summary>
        public static string Decode(string s)
        {
            if (s == null)
            {
                return null;
            }
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[i + 1];
                    if (n == '\\' || n == 'r' || n == 'n' || n == 't')
                    {
                        sb.Append(n == 'r' ? '\r' : n == 'n' ? '\n' : n == 't' ? '\t' : '\\');
                        i++;
                        continue;
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Keys whose scan code carries the extended-key flag on an enhanced keyboard.
        /// </summary>
        public static bool IsVkExtended(int vk)
        {
            switch (vk)
            {
                case 0x03: // VK_CANCEL
                case 0x21: // VK_PRIOR
                case 0x22: // VK_NEXT
                case 0x23: // VK_END
                case 0x24: // VK_HOME
                case 0x25: // VK_LEFT
                case 0x26: // VK_UP
                case 0x27: // VK_RIGHT
                case 0x28: // VK_DOWN
                case 0x2C: // VK_SNAPSHOT
                case 0x2D: // VK_INSERT
                case 0x2E: // VK_DELETE
                case 0x5B: // VK_LWIN
                case 0x5C: // VK_RWIN
                case 0x5D: // VK_APPS
                case 0x6F: // VK_DIVIDE
                case 0x90: // VK_NUMLOCK
                case 0xA3: // VK_RCONTROL
                case 0xA5: // VK_RMENU
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The image format that a file name's extension names; PNG when it names none.
        /// </summary>
        public static ImageFormat GuessImageFormat(string fileName)
        {
            switch (Path.GetExtension(fileName).ToLowerInvariant())
            {
                case ".jpg":
                case ".jpeg":
                    return ImageFormat.Jpeg;
                case ".bmp":
                    return ImageFormat.Bmp;
                case ".gif":
                    return ImageFormat.Gif;
                case ".tif":
                case ".tiff":
                    return ImageFormat.Tiff;
                default:
                    return ImageFormat.Png;
            }
        }
    }
}
