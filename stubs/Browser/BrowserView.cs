// Stands in for Internet Explorer's browser view on Windows (the "Internet Explorer_Server" window
// that hosts a page): a WinForms control of that window class showing a small XHTML page. The page,
// an XmlDocument, is the truth: the control draws it, clicks and keys change it, and the plugin
// (HtmlPlugin) reads and changes it. Elements are placed by the absolute positions of their style
// attribute; rows, cells and options share out their parent's box.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;

namespace Browser
{
    public class BrowserView : Control
    {
        private const int OptionHeight = 16;
        private const int TextIndent = 3;

        public XmlDocument Page { get; private set; }

        /// <summary>
        /// The text input that takes the keys, when the view has the focus.
        /// </summary>
        public XmlElement FocusedInput { get; set; }

        public BrowserView()
        {
            Page = new XmlDocument();
            using (Stream page = typeof(BrowserView).Assembly.GetManifestResourceStream("Browser.page.xhtml"))
            {
                Page.Load(page);
            }
            BackColor = Color.White;
            SetStyle(ControlStyles.Selectable | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
            WebPlugin.Register();
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ClassName = "Internet Explorer_Server";
                return cp;
            }
        }

        /// <summary>
        /// The page's elements in document order; an element's index here is its id for the plugin.
        /// </summary>
        public List<XmlElement> Elements
        {
            get { return Page.SelectNodes("//*").Cast<XmlElement>().ToList(); }
        }

        public static string Style(XmlElement e, string name)
        {
            foreach (string part in e.GetAttribute("style").Split(';'))
            {
                int colon = part.IndexOf(':');
                if (colon > 0 && part.Substring(0, colon).Trim() == name)
                {
                    return part.Substring(colon + 1).Trim();
                }
            }
            return null;
        }

        private static int Px(XmlElement e, string name)
        {
            string value = Style(e, name);
            return value == null ? 0 : int.Parse(value.Replace("px", ""));
        }

        /// <summary>
        /// The element's box in client coordinates; empty for what is not shown (head, title).
        /// </summary>
        public Rectangle Box(XmlElement e)
        {
            XmlElement parent = e.ParentNode as XmlElement;
            if (e.Name == "html" || e.Name == "body")
            {
                return ClientRectangle;
            }
            if (Style(e, "left") != null)
            {
                Rectangle p = Box(parent);
                return new Rectangle(p.X + Px(e, "left"), p.Y + Px(e, "top"), Px(e, "width"), Px(e, "height"));
            }
            if (parent != null && (e.Name == "tr" || e.Name == "td" || e.Name == "th"))
            {
                Rectangle p = Box(parent);
                XmlElement[] siblings = parent.ChildNodes.OfType<XmlElement>().ToArray();
                int i = Array.IndexOf(siblings, e);
                return e.Name == "tr"
                    ? new Rectangle(p.X, p.Y + i * p.Height / siblings.Length, p.Width, p.Height / siblings.Length)
                    : new Rectangle(p.X + i * p.Width / siblings.Length, p.Y, p.Width / siblings.Length, p.Height);
            }
            if (parent != null && e.Name == "option")
            {
                Rectangle p = Box(parent);
                int i = parent.ChildNodes.OfType<XmlElement>().ToList().IndexOf(e);
                return new Rectangle(p.X + 1, p.Y + 1 + i * OptionHeight, p.Width - 2, OptionHeight);
            }
            return Rectangle.Empty;
        }

        /// <summary>
        /// The text that the element shows itself: an input's value, or its own text nodes.
        /// </summary>
        public static string OwnText(XmlElement e)
        {
            if (e.Name == "input")
            {
                return e.GetAttribute("type") == "checkbox" ? "" : e.GetAttribute("value");
            }
            return string.Concat(e.ChildNodes.OfType<XmlText>().Select(t => t.Value)).Trim();
        }

        public static void SetOwnText(XmlElement e, string text)
        {
            foreach (XmlText t in e.ChildNodes.OfType<XmlText>().ToArray())
            {
                e.RemoveChild(t);
            }
            e.AppendChild(e.OwnerDocument.CreateTextNode(text));
        }

        /// <summary>
        /// Where the element's own text is drawn, in client coordinates.
        /// </summary>
        public Rectangle TextBox(XmlElement e)
        {
            Rectangle box = Box(e);
            Size size = TextRenderer.MeasureText(OwnText(e), Font, box.Size, TextFormatFlags.NoPadding);
            return new Rectangle(box.X + TextIndent, box.Y + (box.Height - size.Height) / 2, size.Width, size.Height);
        }

        /// <summary>
        /// The innermost shown element at a client point.
        /// </summary>
        public XmlElement HitTest(Point p)
        {
            return Elements.LastOrDefault(e => Box(e).Contains(p));
        }

        /// <summary>
        /// What a click does on the page: the checkbox toggles, an option becomes the selection, a
        /// text input takes the focus, and the button writes what was searched into the status.
        /// </summary>
        public void ClickOn(XmlElement e)
        {
            if (e.Name == "input" && e.GetAttribute("type") == "checkbox")
            {
                SetFlag(e, "checked", !e.HasAttribute("checked"));
            }
            else if (e.Name == "input")
            {
                FocusedInput = e;
                Focus();
            }
            else if (e.Name == "option")
            {
                foreach (XmlElement option in e.ParentNode.ChildNodes.OfType<XmlElement>())
                {
                    SetFlag(option, "selected", option == e);
                }
            }
            else if (e.Name == "button")
            {
                XmlElement q = (XmlElement)Page.SelectSingleNode("//input[@id='q']");
                SetOwnText((XmlElement)Page.SelectSingleNode("//p[@id='status']"), "Searched: " + q.GetAttribute("value"));
            }
            Invalidate();
        }

        public static void SetFlag(XmlElement e, string name, bool on)
        {
            if (on)
            {
                e.SetAttribute(name, name);
            }
            else
            {
                e.RemoveAttribute(name);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            XmlElement hit = HitTest(e.Location);
            if (e.Button == MouseButtons.Left && hit != null)
            {
                ClickOn(hit);
            }
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            if (FocusedInput != null)
            {
                string value = FocusedInput.GetAttribute("value");
                if (e.KeyChar == '\b')
                {
                    value = value.Length > 0 ? value.Substring(0, value.Length - 1) : value;
                }
                else if (!char.IsControl(e.KeyChar))
                {
                    value += e.KeyChar;
                }
                FocusedInput.SetAttribute("value", value);
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            Graphics g = pe.Graphics;
            foreach (XmlElement e in Elements)
            {
                Rectangle box = Box(e);
                if (box.IsEmpty || e.Name == "html" || e.Name == "body")
                {
                    continue;
                }
                if (e.Name == "input" && e.GetAttribute("type") == "checkbox")
                {
                    ControlPaint.DrawCheckBox(g, box, e.HasAttribute("checked") ? ButtonState.Checked : ButtonState.Normal);
                    continue;
                }
                if (e.Name == "button")
                {
                    ControlPaint.DrawButton(g, box, ButtonState.Normal);
                }
                else if (e.Name == "option" && e.HasAttribute("selected"))
                {
                    g.FillRectangle(SystemBrushes.Highlight, box);
                }
                else if (e.Name == "input" || e.Name == "select" || e.Name == "td" || e.Name == "th" || e.Name == "table")
                {
                    g.DrawRectangle(SystemPens.ControlDark, box.X, box.Y, box.Width - 1, box.Height - 1);
                }
                Color color = e.Name == "option" && e.HasAttribute("selected") ? SystemColors.HighlightText : ForeColor;
                TextRenderer.DrawText(g, OwnText(e), Font, TextBox(e), color, TextFormatFlags.NoPadding);
            }
        }
    }
}
