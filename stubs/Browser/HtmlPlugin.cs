// Stands in for the browser plugin of Internet Explorer pages that UIRobotCore loads from
// support/<name>/config.json on Windows: the plugin functions (see UIRobotCore's PluginModule) over
// the page of a BrowserView. An element's id is its index among the page's elements in document
// order. Selectors carry, under the plugin's field, either one entry or an array of entries, each
// descending from the previous one: "tagName" or "tag", "idx" (among the matches, from 0), "text"
// (the element's own text) and attributes by name ("id", "name", "type", ...).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Browser
{
    public class HtmlPlugin
    {
        private readonly string _field;

        /// <summary>
        /// The "wnd" part of the last selector resolved for each window, for the selectors given back.
        /// </summary>
        private readonly Dictionary<IntPtr, JToken> _windows = new Dictionary<IntPtr, JToken>();

        public HtmlPlugin() : this("html")
        {
        }

        public HtmlPlugin(string field)
        {
            _field = field;
        }

        private static string Reply(object fields)
        {
            JObject reply = JObject.FromObject(fields);
            reply.AddFirst(new JProperty("retCode", 0));
            return reply.ToString(Newtonsoft.Json.Formatting.None);
        }

        private const string Failed = "{\"retCode\":1}";

        /// <summary>
        /// Runs on the view's UI thread with the element of that id (null when there is none).
        /// </summary>
        private static string On(IntPtr hWnd, string id, Func<BrowserView, XmlElement, string> action)
        {
            BrowserView view = (BrowserView)Control.FromHandle(hWnd);
            return (string)view.Invoke(new Func<string>(() =>
            {
                List<XmlElement> elements = view.Elements;
                int index;
                XmlElement e = int.TryParse(id, out index) && index >= 0 && index < elements.Count ? elements[index] : null;
                return action(view, e);
            }));
        }

        private static string Id(BrowserView view, XmlElement e)
        {
            return e == null ? "" : view.Elements.IndexOf(e).ToString();
        }

        private static JObject Rect(BrowserView view, Rectangle r)
        {
            Point p = view.PointToScreen(r.Location);
            return new JObject { { "x", p.X }, { "y", p.Y }, { "width", r.Width }, { "height", r.Height } };
        }

        private static bool Matches(XmlElement e, JObject entry)
        {
            foreach (JProperty p in entry.Properties())
            {
                string want = (string)p.Value;
                bool ok;
                switch (p.Name)
                {
                    case "tagName":
                    case "tag":
                        ok = string.Equals(e.Name, want, StringComparison.OrdinalIgnoreCase);
                        break;
                    case "idx":
                    case "title":
                    case "url":
                        ok = true;
                        break;
                    case "text":
                        ok = BrowserView.OwnText(e) == want;
                        break;
                    default:
                        ok = e.GetAttribute(p.Name) == want;
                        break;
                }
                if (!ok)
                {
                    return false;
                }
            }
            return true;
        }

        public string ElementCacheIdFromSelector(IntPtr hWnd, string selector)
        {
            JObject sel = JObject.Parse(selector);
            _windows[hWnd] = sel["wnd"];
            JToken part = sel[_field];
            JObject[] entries = part is JArray ? part.Cast<JObject>().ToArray() : new[] { (JObject)part };
            return On(hWnd, null, (view, none) =>
            {
                XmlElement current = null;
                foreach (JObject entry in entries)
                {
                    XmlNodeList scope = current == null ? view.Page.SelectNodes("//*") : current.SelectNodes(".//*");
                    XmlElement[] matches = scope.Cast<XmlElement>().Where(e => Matches(e, entry)).ToArray();
                    int idx = (int)(entry["idx"] ?? 0);
                    if (idx >= matches.Length)
                    {
                        return "";
                    }
                    current = matches[idx];
                }
                return Id(view, current);
            });
        }

        public string ElementCacheIdFromPoint(IntPtr hWnd, int x, int y, int x2, int y2)
        {
            return On(hWnd, null, (view, none) => Id(view, view.HitTest(view.PointToClient(new Point(x, y)))));
        }

        public string GetRectangleFromElem(IntPtr hWnd, string id)
        {
            return On(hWnd, id, (view, e) => e == null || view.Box(e).IsEmpty ? Failed : Reply(Rect(view, view.Box(e))));
        }

        public string ScrollIntoView(IntPtr hWnd, string id)
        {
            return On(hWnd, id, (view, e) => e == null ? Failed : Reply(new { }));
        }

        public string ClickElement(IntPtr hWnd, string id, bool left)
        {
            return On(hWnd, id, (view, e) =>
            {
                view.ClickOn(e);
                return Reply(new { });
            });
        }

        public string SetElementFocus(IntPtr hWnd, string id)
        {
            return On(hWnd, id, (view, e) =>
            {
                view.FocusedInput = e.Name == "input" ? e : null;
                view.Focus();
                return Reply(new { });
            });
        }

        public string SetElementValue(IntPtr hWnd, string id, string value, bool append)
        {
            return On(hWnd, id, (view, e) =>
            {
                string text = (append ? BrowserView.OwnText(e) : "") + value;
                if (e.Name == "input")
                {
                    e.SetAttribute("value", text);
                }
                else
                {
                    BrowserView.SetOwnText(e, text);
                }
                view.Invalidate();
                return Reply(new { });
            });
        }

        public string GetElementValue(IntPtr hWnd, string id)
        {
            return On(hWnd, id, (view, e) => Reply(new
            {
                value = e.Name == "select" ? string.Join(",", Selected(e).Select(BrowserView.OwnText)) : e.Name == "input" ? BrowserView.OwnText(e) : e.InnerText
            }));
        }

        public string GetElementTextInfo(IntPtr hWnd, string id)
        {
            return On(hWnd, id, (view, e) => Reply(new
            {
                texts = new[] { e }.Concat(e.SelectNodes(".//*").Cast<XmlElement>())
                    .Where(t => BrowserView.OwnText(t) != "" && !view.Box(t).IsEmpty)
                    .Select(t => new JObject { { "text", BrowserView.OwnText(t) }, { "rect", Rect(view, view.TextBox(t)) } })
            }));
        }

        public string GetElementSelector(IntPtr hWnd, string id)
        {
            JToken wnd;
            _windows.TryGetValue(hWnd, out wnd);
            return On(hWnd, id, (view, e) =>
            {
                JObject entry = new JObject { { "tagName", e.Name.ToUpperInvariant() } };
                if (e.HasAttribute("id"))
                {
                    entry["id"] = e.GetAttribute("id");
                }
                else
                {
                    entry["idx"] = view.Elements.Where(o => Matches(o, entry)).ToList().IndexOf(e);
                }
                return new JObject { { "wnd", wnd }, { _field, entry } }.ToString(Newtonsoft.Json.Formatting.None);
            });
        }

        public string GetElementChildren(IntPtr hWnd, string id)
        {
            return On(hWnd, id, (view, e) => Reply(new { children = e.ChildNodes.OfType<XmlElement>().Select(c => view.Elements.IndexOf(c)) }));
        }

        public string GetElementParentId(IntPtr hWnd, string id)
        {
            return On(hWnd, id, (view, e) => Id(view, e.ParentNode as XmlElement));
        }

        public string GetElementChecked(IntPtr hWnd, string id)
        {
            return On(hWnd, id, (view, e) => Reply(new { @checked = e.HasAttribute("checked") ? 1 : 0 }));
        }

        public string SetElementChecked(IntPtr hWnd, string id, bool check, bool notify)
        {
            return On(hWnd, id, (view, e) =>
            {
                BrowserView.SetFlag(e, "checked", check);
                view.Invalidate();
                return Reply(new { });
            });
        }

        private static IEnumerable<XmlElement> Options(XmlElement select)
        {
            return select.SelectNodes("option").Cast<XmlElement>();
        }

        private static IEnumerable<XmlElement> Selected(XmlElement select)
        {
            return Options(select).Where(o => o.HasAttribute("selected"));
        }

        /// <summary>
        /// An option by the mode of UIRobotCore's SelectionModel: 0 text, 1 index, 2 value.
        /// </summary>
        private static JToken Item(XmlElement option, int mode)
        {
            return mode == 1 ? (JToken)Options((XmlElement)option.ParentNode).ToList().IndexOf(option)
                : mode == 2 ? option.GetAttribute("value") : BrowserView.OwnText(option);
        }

        public string GetElementSelectedItems(IntPtr hWnd, string id, int mode)
        {
            return On(hWnd, id, (view, e) => Reply(new { selectedItems = Selected(e).Select(o => Item(o, mode)) }));
        }

        public string SetElementSelectedItems(IntPtr hWnd, string id, string items, int mode)
        {
            JArray wanted = items.TrimStart().StartsWith("[") ? JArray.Parse(items) : new JArray(items);
            return On(hWnd, id, (view, e) =>
            {
                foreach (XmlElement option in Options(e))
                {
                    string item = Item(option, mode).ToString();
                    BrowserView.SetFlag(option, "selected", wanted.Any(w => w.ToString() == item));
                }
                view.Invalidate();
                return Reply(new { });
            });
        }

        public string GetElementAttribute(IntPtr hWnd, string id, string name)
        {
            return On(hWnd, id, (view, e) => Reply(new { attr = name == "tag" ? e.Name.ToUpperInvariant() : e.GetAttribute(name) }));
        }

        public string SetElementAttribute(IntPtr hWnd, string id, string name, string value)
        {
            return On(hWnd, id, (view, e) =>
            {
                e.SetAttribute(name, value);
                view.Invalidate();
                return Reply(new { });
            });
        }

        /// <summary>
        /// A property from the style attribute, or from its shorthand ("border-left-width" from
        /// "border-width", "padding-top" from "padding"); "0px" when unset.
        /// </summary>
        public string GetElementCss(IntPtr hWnd, string id, string name)
        {
            string shorthand = name.Replace("-left", "").Replace("-top", "").Replace("-right", "").Replace("-bottom", "");
            return On(hWnd, id, (view, e) => Reply(new { css = BrowserView.Style(e, name) ?? BrowserView.Style(e, shorthand) ?? "0px" }));
        }

        /// <summary>
        /// With extractTable, the header cells and the rows of data cells of the table at, around or
        /// inside the element; otherwise one row with the texts of the element, one a column.
        /// </summary>
        public string OnExtractDataByPattern(IntPtr hWnd, string id, bool extractTable, string columns)
        {
            return On(hWnd, id, (view, e) =>
            {
                XmlElement table = (XmlElement)(e.SelectSingleNode("ancestor-or-self::table") ?? e.SelectSingleNode(".//table"));
                if (!extractTable || table == null)
                {
                    JArray texts = new JArray(new[] { e }.Concat(e.SelectNodes(".//*").Cast<XmlElement>()).Select(BrowserView.OwnText).Where(t => t != ""));
                    return Reply(new { data = new { headers = new JArray(), grid = new[] { texts } } });
                }
                return Reply(new
                {
                    data = new
                    {
                        headers = table.SelectNodes(".//th").Cast<XmlElement>().Select(BrowserView.OwnText),
                        grid = table.SelectNodes(".//tr[td]").Cast<XmlElement>().Select(r => r.SelectNodes("td").Cast<XmlElement>().Select(BrowserView.OwnText))
                    }
                });
            });
        }
    }
}
