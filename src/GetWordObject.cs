using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;

namespace UIRobotCore
{
    /// <summary>
    /// Reads the text shown inside a rectangle of a window: the texts of the visible windows
    /// there (the window itself and its descendants), as lines of pieces with their screen
    /// rectangles, top to bottom and left to right.
    /// </summary>
    class GetWordObject
    {
        public static readonly GetWordObject Instance = new GetWordObject();

        private GetWordObject()
        {
        }

        /// <summary>
        /// x and y are relative to the window rectangle of hWnd.
        /// </summary>
        public List<StringWithLocation[]> GetRectStringLocationRemote(IntPtr hWnd, int x, int y, int w, int h)
        {
            User32.RECT rcWindow = new User32.RECT();
            User32.GetWindowRect(hWnd, ref rcWindow);
            Rect area = new Rect(rcWindow.left + x, rcWindow.top + y, w, h);

            List<StringWithLocation> pieces = new List<StringWithLocation>();
            CollectPieces(hWnd, area, pieces);

            return pieces.GroupBy(p => p.loc.Top)
                .OrderBy(line => line.Key)
                .Select(line => line.OrderBy(p => p.loc.Left).ToArray())
                .ToList();
        }

        /// <summary>
        /// Adds the lines of the window's text, each taking its share of the height where the
        /// window shows it: a child window in its client area, a top-level window in its caption
        /// (above the client area). Then does the same for its visible child windows.
        /// </summary>
        private void CollectPieces(IntPtr hWnd, Rect area, List<StringWithLocation> pieces)
        {
            if (!User32.IsWindowVisible(hWnd))
            {
                return;
            }
            User32.RECT rc = new User32.RECT();
            User32.GetWindowRect(hWnd, ref rc);
            Rect rcWnd = new Rect(rc.left, rc.top, rc.Width, rc.Height);
            if (!rcWnd.IntersectsWith(area))
            {
                return;
            }

            StringBuilder sb = new StringBuilder(4096);
            User32.GetWindowText(hWnd, sb, sb.Capacity);
            User32.RECT rcClient = new User32.RECT();
            User32.GetClientRect(hWnd, ref rcClient);
            User32.POINT origin = new User32.POINT();
            User32.ScreenToClient(hWnd, ref origin);
            Rect rcText = new Rect(-origin.x, -origin.y, rcClient.Width, rcClient.Height);
            if (User32.GetAncestor(hWnd, GA.GA_ROOT) == hWnd)
            {
                rcText = new Rect(rcWnd.Left, rcWnd.Top, rcWnd.Width, Math.Max(0, -origin.y - rcWnd.Top));
            }
            if (sb.Length > 0 && rcText.Height > 0)
            {
                string[] lines = sb.ToString().Split(new String[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                double lineHeight = rcText.Height / lines.Length;
                for (int i = 0; i < lines.Length; i++)
                {
                    // The line is taken as drawn from the left edge in the default font.
                    double width = Math.Min(rcText.Width, System.Windows.Forms.TextRenderer.MeasureText(lines[i], System.Drawing.SystemFonts.DefaultFont).Width);
                    Rect loc = new Rect(rcText.Left, rcText.Top + i * lineHeight, width, lineHeight);
                    if (lines[i].Length > 0 && loc.IntersectsWith(area))
                    {
                        pieces.Add(new StringWithLocation { str = lines[i], loc = loc });
                    }
                }
            }

            for (IntPtr child = User32.GetWindow(hWnd, User32.GW_CHILD); child != IntPtr.Zero; child = User32.GetWindow(child, User32.GW_HWNDNEXT))
            {
                CollectPieces(child, area, pieces);
            }
        }
    }
}
