// Stand-in for Windows' UIAutomationClient.dll under Mono: a range of the text of a multi-line
// WinForms text box, from one character index to another; it moves by characters.
using System.Collections.Generic;
using System.Windows.Forms;

namespace System.Windows.Automation.Text
{
    public class TextPatternRange
    {
        private readonly AutomationElement _element;
        private int _start;
        private int _end;

        internal TextPatternRange(AutomationElement element, int start, int end)
        {
            _element = element;
            _start = start;
            _end = end;
        }

        public TextPatternRange Clone()
        {
            return new TextPatternRange(_element, _start, _end);
        }

        /// <summary>
        /// The text of the range, cut to maxLength characters unless maxLength is -1.
        /// </summary>
        public string GetText(int maxLength)
        {
            Control box = _element.Control;
            string text = _element.Run(() => box.Text);
            int end = Math.Min(_end, text.Length);
            int start = Math.Min(_start, end);
            string range = text.Substring(start, end - start);
            return maxLength >= 0 && maxLength < range.Length ? range.Substring(0, maxLength) : range;
        }

        /// <summary>
        /// Moves one end by count characters within the text, taking the other end along when they
        /// would cross; returns how far it moved.
        /// </summary>
        public int MoveEndpointByUnit(TextPatternRangeEndpoint endpoint, TextUnit unit, int count)
        {
            if (unit != TextUnit.Character)
            {
                throw new NotImplementedException("This stand-in moves by characters only.");
            }
            Control box = _element.Control;
            int length = _element.Run(() => box.Text.Length);
            int from = endpoint == TextPatternRangeEndpoint.Start ? _start : _end;
            int to = Math.Max(0, Math.Min(length, from + count));
            if (endpoint == TextPatternRangeEndpoint.Start)
            {
                _start = to;
                _end = Math.Max(_end, to);
            }
            else
            {
                _end = to;
                _start = Math.Min(_start, to);
            }
            return to - from;
        }

        /// <summary>
        /// One screen rectangle per line of the range, from the positions of its characters.
        /// </summary>
        public Rect[] GetBoundingRectangles()
        {
            TextBoxBase box = (TextBoxBase)_element.Control;
            return _element.Run(() =>
            {
                string text = box.Text;
                List<Rect> lines = new List<Rect>();
                Drawing.Rectangle line = Drawing.Rectangle.Empty;
                for (int i = _start; i < Math.Min(_end, text.Length); i++)
                {
                    if (text[i] == '\r' || text[i] == '\n')
                    {
                        continue;
                    }
                    Drawing.Point p = box.GetPositionFromCharIndex(i);
                    Drawing.Point next = i + 1 < text.Length ? box.GetPositionFromCharIndex(i + 1) : p;
                    int width = next.Y == p.Y && next.X > p.X ? next.X - p.X
                        : TextRenderer.MeasureText(text.Substring(i, 1), box.Font, Drawing.Size.Empty, TextFormatFlags.NoPadding).Width;
                    Drawing.Rectangle r = new Drawing.Rectangle(p.X, p.Y, width, box.Font.Height);
                    if (!line.IsEmpty && line.Y == r.Y)
                    {
                        line = Drawing.Rectangle.Union(line, r);
                    }
                    else
                    {
                        if (!line.IsEmpty)
                        {
                            lines.Add(ToScreen(box, line));
                        }
                        line = r;
                    }
                }
                if (!line.IsEmpty)
                {
                    lines.Add(ToScreen(box, line));
                }
                return lines.ToArray();
            });
        }

        private static Rect ToScreen(Control box, Drawing.Rectangle r)
        {
            Drawing.Rectangle s = box.RectangleToScreen(r);
            return new Rect(s.X, s.Y, s.Width, s.Height);
        }
    }
}
