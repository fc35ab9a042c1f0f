/*
 * Drives controls of the sample window through IUIRobotElement and checks each result against the
 * window itself: handles, click counts, text, check and selection state, rectangles, pixels and
 * the foreground window. Each test gets an element from a selector part, either by control ids
 * ("cid"/"aid") or by accessibility role and name. Many tests repeat a step with both forms to
 * show they behave alike. Results come back as JSON strings and are parsed with Newtonsoft.Json,
 * then compared with what SampleAppFixture exposes: its form, control handles, click counter and
 * robot. The "Desktop" collection keeps these classes from running at the same time on the one
 * window.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace UIRobotCore.Tests
{
    [Collection("Desktop")]
    public class ElementTests
    {
        /// <summary>
        /// Control selector parts passed to _app.Find. The plain ones name a control by cid and
        /// aid, and the AA ones by accessibility role and name.
        /// </summary>
        private const string TextName = "{\"cid\":50004,\"aid\":\"textName\"}";
        private const string TextNameAA = "{\"role\":\"ROLE_SYSTEM_TEXT\",\"name\":\"Name:\"}";
        private const string TextNotes = "{\"cid\":50004,\"aid\":\"textNotes\"}";
        private const string ButtonOK = "{\"cid\":50000,\"aid\":\"buttonOK\"}";
        private const string ButtonOKAA = "{\"role\":\"ROLE_SYSTEM_PUSHBUTTON\",\"name\":\"OK\"}";
        private const string CheckAgree = "{\"cid\":50002,\"aid\":\"checkAgree\"}";
        private const string CheckAgreeAA = "{\"role\":\"ROLE_SYSTEM_CHECKBUTTON\",\"name\":\"Agree\"}";
        private const string ListFruits = "{\"cid\":50008,\"aid\":\"listFruits\"}";
        private const string ListFruitsAA = "{\"role\":\"ROLE_SYSTEM_LIST\"}";

        private readonly SampleAppFixture _app;

        public ElementTests(SampleAppFixture app)
        {
            _app = app;
        }

        /// <summary>
        /// Parses the element's rectangle JSON (x, y, width, height) in one of the three reference
        /// modes these tests use: "screen", "parent" or "root".
        /// </summary>
        private static JObject Rect(IUIRobotElement e, string relative)
        {
            return JObject.Parse(e.UiElementGetRect(relative));
        }

        [Fact]
        public void SelectorsFindTheSameControlAgain()
        {
            // A selector from GetSelector must lead FindElement back to the same native handle.
            // The expected main handle is the form's handle, read on the form's own thread through
            // Invoke.
            IUIRobotElement e = _app.Find(TextName);
            Assert.Equal(_app.Handle("textName"), e.GetValidHandle());
            Assert.Equal((int)_app.Form.Invoke(new Func<int>(() => (int)_app.Form.Handle)), e.GetMainHandle());
            Assert.Equal(e.GetValidHandle(), _app.Robot.FindElement(e.GetSelector(), 5000).GetValidHandle());

            // The generated selector for the role-and-name element keeps the role. Finding it
            // again is checked by equal screen rectangles, not by handle.
            IUIRobotElement aa = _app.Find(ButtonOKAA);
            Assert.Contains("\"role\":\"ROLE_SYSTEM_PUSHBUTTON\"", aa.GetSelector());
            Assert.Equal(aa.UiElementGetRect("screen"), _app.Robot.FindElement(aa.GetSelector(), 5000).UiElementGetRect("screen"));
        }

        [Fact]
        public void ClicksInEveryModeAndHovers()
        {
            // Four clicks are made: the three sSimulate modes on the id-based button, then the
            // default mode on the role-based one. Each click must raise the counter exactly once,
            // hence before + 4.
            int before = _app.Clicks();
            IUIRobotElement ok = _app.Find(ButtonOK);
            ok.MouseAction("left", "click", 10000, "{\"sSimulate\":\"simulate\"}");
            ok.MouseAction("left", "click", 10000, "{\"sSimulate\":\"message\"}");
            ok.MouseAction("left", "click", 10000, "{\"sSimulate\":\"uia\"}");
            _app.Find(ButtonOKAA).MouseAction();
            Assert.Equal(before + 4, _app.Clicks());

            // After hovering, the pointer must sit at the centre of the screen rectangle, using
            // integer halves: x 100 and width 75 give 137. Both sides are compared as
            // re-serialised JSON text, so the position must carry exactly the keys x then y.
            ok.MouseHover(1000);
            JObject r = Rect(ok, "screen");
            Assert.Equal(JObject.FromObject(new { x = (int)r["x"] + (int)r["width"] / 2, y = (int)r["y"] + (int)r["height"] / 2 }).ToString(), JObject.Parse(_app.Robot.MouseGetPos()).ToString());
        }

        [Fact]
        public void TypesTextAndKeysInEveryMode()
        {
            // The second argument true replaces the text, and false appends. Trace: "hello" is
            // typed, then " big" is appended by messages. Pressing key 8 drops the "g", as the
            // expected "hello bi world" shows. Finally " world" is appended through UI Automation.
            IUIRobotElement e = _app.Find(TextName);
            e.KeyboardInputText("hello", true);
            Assert.Equal("hello", e.UiElementGetValue());
            e.KeyboardInputText(" big", false, 10, 10000, "{\"sSimulate\":\"message\",\"bValidate\":true}");
            e.KeyboardPressKey(8);
            e.KeyboardInputText(" world", false, 10, 10000, "{\"sSimulate\":\"uia\",\"bValidate\":true}");
            Assert.Equal("hello bi world", e.UiElementGetValue());

            // The same field is reached by role and name. Typing in the default mode with
            // bValidate must replace the earlier text.
            IUIRobotElement aa = _app.Find(TextNameAA);
            aa.KeyboardInputText("msaa", true, 10, 10000, "{\"bValidate\":true}");
            Assert.Equal("msaa", aa.UiElementGetValue());
        }

        [Fact]
        public void ReadsFindsAndClicksTextInsideElements()
        {
            // Multiline text comes back with CRLF separators. TextExists finds "Second" inside a
            // line and reports false for text that is not there.
            IUIRobotElement notes = _app.Find(TextNotes);
            Assert.Equal("First line\r\nSecond line\r\nThird line", notes.TextGet());
            Assert.True(notes.TextExists("Second"));
            Assert.False(notes.TextExists("Fourth"));
            // TextFind gives a selector string that FindElement resolves back to the textbox's
            // handle.
            Assert.Equal(notes.GetValidHandle(), _app.Robot.FindElement(notes.TextFind("Second"), 5000).GetValidHandle());

            // Hovering "Third" must put the pointer between mid-height and the bottom edge of the
            // box, where the last of three lines lies.
            notes.TextHover("Third");
            JObject pos = JObject.Parse(_app.Robot.MouseGetPos());
            JObject r = Rect(notes, "screen");
            Assert.InRange((int)pos["y"], (int)r["y"] + (int)r["height"] / 2, (int)r["y"] + (int)r["height"]);

            int before = _app.Clicks();
            // Clicking the button's own caption text counts as one click.
            _app.Find(ButtonOK).TextClick("OK");
            Assert.Equal(before + 1, _app.Clicks());
        }

        [Fact]
        public void GivesSelectorsOfChildrenAndAncestors()
        {
            // UiElementGetChildren returns a JSON array of selectors. Each one is resolved and its
            // value read, which must give the items in list order.
            IUIRobotElement list = _app.Find(ListFruits);
            JArray children = JArray.Parse(list.UiElementGetChildren());
            Assert.Equal(new[] { "Apple", "Banana", "Cherry", "Date", "Elderberry" },
                children.Select(c => _app.Robot.FindElement(c.ToString(), 5000).UiElementGetValue()));

            // Ancestor 1 of the textbox is expected to be the form, whose handle equals the
            // textbox's main handle.
            IUIRobotElement form = _app.Robot.FindElement(_app.Find(TextName).UiElementGetAncestor(1), 5000);
            Assert.Equal(_app.Find(TextName).GetMainHandle(), form.GetValidHandle());

            // Children of the role-based list are indexed from zero, so entry 2 is Cherry.
            JArray aaChildren = JArray.Parse(_app.Find(ListFruitsAA).UiElementGetChildren());
            Assert.Equal("Cherry", _app.Robot.FindElement(aaChildren[2].ToString(), 5000).UiElementGetValue());
        }

        [Fact]
        public void SetsAndReadsTheCheck()
        {
            // Both forms of the checkbox are set on and then off, and each read must follow the
            // change just made.
            foreach (string ctrl in new[] { CheckAgree, CheckAgreeAA })
            {
                IUIRobotElement e = _app.Find(ctrl);
                e.UiElementSetCheck(true);
                Assert.True(e.UiElementGetCheck());
                e.UiElementSetCheck(false);
                Assert.False(e.UiElementGetCheck());
            }
        }

        [Fact]
        public void SetsAndReadsTheSelection()
        {
            // By default, selection takes a JSON array of item texts; with "index" it takes
            // zero-based indices. Setting [0,4] after Banana and Cherry reads back as [0,4] alone,
            // so a set replaces the earlier selection.
            IUIRobotElement list = _app.Find(ListFruits);
            list.UiElementSetSelect("[\"Banana\",\"Cherry\"]");
            Assert.Equal("[\"Banana\",\"Cherry\"]", list.UiElementGetSelect());
            list.UiElementSetSelect("[0,4]", "index");
            Assert.Equal("[0,4]", list.UiElementGetSelect("index"));

            // The combo box is given a bare string, not an array, yet it still reads back as a
            // one-item array.
            IUIRobotElement combo = _app.Find("{\"cid\":50003,\"aid\":\"comboColor\"}");
            combo.UiElementSetSelect("Blue");
            Assert.Equal("[\"Blue\"]", combo.UiElementGetSelect());

            // Date is at index 3, so the text read and the index read describe the same single
            // item.
            IUIRobotElement aa = _app.Find(ListFruitsAA);
            aa.UiElementSetSelect("[\"Date\"]");
            Assert.Equal("[\"Date\"]", aa.UiElementGetSelect());
            Assert.Equal("[3]", aa.UiElementGetSelect("index"));
        }

        [Fact]
        public void SetsAndReadsValuesAndAttributes()
        {
            IUIRobotElement e = _app.Find(TextName);
            e.UiElementSetValue("set by value");
            Assert.Equal("set by value", e.UiElementGetValue());
            // An attribute the control does not have reads back as an empty string, even after a
            // set.
            e.UiElementSetAttribute("anything", "x");
            Assert.Equal("", e.UiElementGetAttribute("anything"));
        }

        [Fact]
        public void GivesRectanglesRelativeToParentRootAndScreen()
        {
            // The form is found by its window part alone and gives the origin for the root check.
            // Root x equals screen x minus the form's screen x; for example, 350 − 300 gives 50.
            // The y coordinate follows the same rule.
            IUIRobotElement form = _app.Robot.FindElement("{\"wnd\":[" + SampleAppFixture.Window + "]}", 5000);
            JObject formRect = Rect(form, "screen");
            foreach (string ctrl in new[] { TextName, TextNameAA })
            {
                IUIRobotElement e = _app.Find(ctrl);
                JObject screen = Rect(e, "screen"), parent = Rect(e, "parent"), root = Rect(e, "root");
                Assert.Equal((int)screen["x"] - (int)formRect["x"], (int)root["x"]);
                Assert.Equal((int)screen["y"] - (int)formRect["y"], (int)root["y"]);
                // Width is the same in every mode. Parent-relative x must lie between 0 and the
                // root-relative x.
                Assert.Equal((int)screen["width"], (int)parent["width"]);
                Assert.True((int)parent["x"] <= (int)root["x"] && (int)parent["x"] >= 0);
            }
        }

        /// <summary>
        /// Flattens the bitmap row by row: index i maps to column i % Width and row i / Width. A
        /// 40×20 image therefore gives 800 colours in reading order.
        /// </summary>
        private static Color[] Pixels(Bitmap bmp)
        {
            return Enumerable.Range(0, bmp.Width * bmp.Height).Select(i => bmp.GetPixel(i % bmp.Width, i / bmp.Width)).ToArray();
        }

        [Fact]
        public void TakesScreenshotsOfTheElement()
        {
            IUIRobotElement ok = _app.Find(ButtonOK);
            // All three images are written under one folder in the temp path and read back from
            // there.
            string dir = Path.Combine(Path.GetTempPath(), "uirobot-shots");
            ok.UiElementScreenShot(Path.Combine(dir, "ok.png"));
            // Shot takes an offset and a 40×20 size within the element, and the same call is made
            // on the role-based element.
            ok.Shot(2, 3, 40, 20, Path.Combine(dir, "part.png"));
            _app.Find(ButtonOKAA).Shot(2, 3, 40, 20, Path.Combine(dir, "partAA.png"));

            JObject r = Rect(ok, "screen");
            using (Bitmap shot = new Bitmap(Path.Combine(dir, "ok.png")))
            using (Bitmap part = new Bitmap(Path.Combine(dir, "part.png")))
            using (Bitmap partAA = new Bitmap(Path.Combine(dir, "partAA.png")))
            {
                // The whole-element shot must have exactly the button's screen size.
                Assert.Equal(new Size((int)r["width"], (int)r["height"]), shot.Size);
                Assert.Equal(new Size(40, 20), part.Size);
                // The button's caption and border show, so the picture holds more than one colour.
                Assert.True(Enumerable.Range(0, shot.Width).Select(x => shot.GetPixel(x, shot.Height / 2)).Distinct().Count() > 1);
                Assert.Equal(shot.GetPixel(13, 7), part.GetPixel(10, 5));
                // The id-based and role-based crops of the same button must match pixel for pixel,
                // which Pixels reduces to one array comparison.
                Assert.Equal(Pixels(part), Pixels(partAA));
            }
        }

        [Fact]
        public void ScrapsTheRowsOfOneElement()
        {
            // With empty options, the scrape returns three rows of three cells. The first cells
            // must rise by exactly one from each row to the next.
            JArray rows = JArray.Parse(_app.Find("{\"cid\":50036,\"aid\":\"gridFruits\"}").UiElementDataScrap("{}"));
            Assert.Equal(3, rows.Count);
            Assert.All(rows, row => Assert.Equal(3, ((JArray)row).Count));
            Assert.Equal(new[] { 1, 1 }, new[] { (int)rows[1][0] - (int)rows[0][0], (int)rows[2][0] - (int)rows[1][0] });
        }

        [Fact]
        public void BringsItsWindowToTheFront()
        {
            // A second form is created and shown on the UI thread so that it takes the foreground.
            // The finally block closes it there even if an assert fails.
            System.Windows.Forms.Form other = (System.Windows.Forms.Form)_app.Form.Invoke(new Func<System.Windows.Forms.Form>(() =>
            {
                System.Windows.Forms.Form f = new System.Windows.Forms.Form { Text = "Other" };
                f.Show();
                return f;
            }));
            try
            {
                IUIRobotElement e = _app.Find(TextName);
                // The sample window must not be in front first; otherwise SetForeground would
                // prove nothing.
                Assert.NotEqual(e.GetMainHandle(), (int)User32.GetForegroundWindow());
                e.SetForeground();
                Assert.Equal(e.GetMainHandle(), (int)User32.GetForegroundWindow());
            }
            finally
            {
                _app.Form.Invoke(new Action(other.Close));
            }
        }
    }
}
