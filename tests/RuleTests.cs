/*
 * Errors are checked by the Source of the thrown UIRobotException, which carries a code such as
 * "Text/StringTextNotFound". Tests that change form controls do so through OnForm and undo the
 * change in a finally block, so later tests see the form as before. Timing checks with Stopwatch
 * confirm that failed finds use their full timeout and that a hung window fails early.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace UIRobotCore.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on: options, selectors, a hung
    /// window, text rules, selection and input errors, and plugin loading.
    /// </summary>
    [Collection("Desktop")]
    public class RuleTests
    {
        private const string TextName = "{\"cid\":50004,\"aid\":\"textName\"}";
        private const string ButtonOK = "{\"cid\":50000,\"aid\":\"buttonOK\"}";

        private readonly SampleAppFixture _app;

        public RuleTests(SampleAppFixture app)
        {
            _app = app;
        }

        /// <summary>
        /// Runs the action on the form's thread against the first control with that name anywhere
        /// in the form's tree. Controls.Find with true searches all children.
        /// </summary>
        private void OnForm(string name, Action<Control> action)
        {
            _app.Form.Invoke(new Action(() => action(_app.Form.Controls.Find(name, true)[0])));
        }

        /// <summary>
        /// Passes only when call throws UIRobotException whose Source equals code.
        /// </summary>
        private static void AssertRaises(string code, Action call)
        {
            Assert.Equal(code, Assert.Throws<UIRobotException>(call).Source);
        }

        [Fact]
        public void OptionsKeepDefaultsAndAreReadByEveryCall()
        {
            IUIRobotElement e = _app.Find(TextName);
            // A null, empty or malformed options string must fall back to defaults, for typing and
            // for reading alike.
            foreach (string option in new[] { null, "", "{not json" })
            {
                e.KeyboardInputText("typed", true, 10, 10000, option);
                Assert.Equal("typed", e.UiElementGetValue(option));
            }

            e.KeyboardInputText("", true);
            // Both ways of holding Shift must give capitals. Key 65 with a modifier list gives
            // "A", and key 66 with sKeyModifiers in the options gives "B".
            _app.Robot.KeyboardPress(65, "press", "[\"Shift\"]");
            e.KeyboardPressKey(66, 10, 10000, "{\"sKeyModifiers\":[\"Shift\"]}");
            Assert.Equal("AB", e.UiElementGetValue());

            IUIRobotElement ok = _app.Find(ButtonOK);
            // The pointer is parked at (1,1) first. Message-mode clicks must not move it, and the
            // mode name is matched regardless of case.
            _app.Robot.MouseMove(1, 1);
            string pointer = _app.Robot.MouseGetPos();
            int before = _app.Clicks();
            foreach (string mode in new[] { "message", "MESSAGE" })
            {
                ok.MouseAction("left", "click", 10000, "{\"sSimulate\":\"" + mode + "\"}");
            }
            Assert.Equal(before + 2, _app.Clicks());
            Assert.Equal(pointer, _app.Robot.MouseGetPos());

            Stopwatch watch = Stopwatch.StartNew();
            // iDelayBefore holds back even a plain read by at least 800 ms.
            e.UiElementGetValue("{\"iDelayBefore\":800}");
            Assert.True(watch.ElapsedMilliseconds >= 800);
        }

        [Fact]
        public void SelectorsMatchWildcardsEscapedNamesAndGiveNullWhenAbsent()
        {
            // The app name is taken from a generated selector and rebuilt with wildcards, where ?
            // matches one character and * any run. For example, "Sample.exe" becomes "?am*".
            string app = (string)JObject.Parse(_app.Find(TextName).GetSelector())["wnd"][0]["app"];
            string window = "{\"app\":\"?" + app.Substring(1, 2) + "*\",\"cls\":\"SWFClass?*.SampleApp.Sample*\",\"title\":\"UIRobot S?mple\"}";
            Assert.Equal(_app.Handle("textName"), _app.Robot.FindElement("{\"wnd\":[" + window + "],\"ctrl\":[" + TextName + "]}", 5000).GetValidHandle());

            // The accessible name is given a backslash, CR, LF and tab, so that escaping in the
            // selector can be checked.
            OnForm("panelDrag", c => c.AccessibleName = "C:\\temp\\new\r\n\tpanel");
            try
            {
                // The name as Common.Encode stores it, in JSON.
                const string encoded = @"""C:\\\\temp\\\\new\\r\\n\\tpanel""";
                IUIRobotElement panel = _app.Find("{\"role\":\"ROLE_SYSTEM_CLIENT\",\"name\":" + encoded + "}");
                Assert.Contains("\"name\":" + encoded, panel.GetSelector());
                Assert.Equal(panel.UiElementGetRect("screen"), _app.Robot.FindElement(panel.GetSelector(), 5000).UiElementGetRect("screen"));
            }
            finally
            {
                OnForm("panelDrag", c => c.AccessibleName = null);
            }

            // A named list anchors its items' selectors, which still lead to the item.
            OnForm("listFruits", c => c.AccessibleName = "Fruits");
            try
            {
                JArray items = JArray.Parse(_app.Find("{\"role\":\"ROLE_SYSTEM_LIST\"}").UiElementGetChildren());
                Assert.Equal("Cherry", _app.Robot.FindElement(items[2].ToString(), 5000)?.UiElementGetValue());
            }
            finally
            {
                OnForm("listFruits", c => c.AccessibleName = null);
            }

            // A wildcard class that the window's own class matches lists its children, not itself.
            Assert.Equal(_app.Handle("labelName"), _app.Robot.FindElement("{\"wnd\":[" + SampleAppFixture.Window + ",{\"cls\":\"SWFClass*\",\"idx\":0}]}", 5000).GetValidHandle());

            // Each selector below names something absent or is malformed JSON. FindElement must
            // return null, and only after its whole 1500 ms timeout.
            string absentWindow = "{\"wnd\":[{\"app\":\"*\",\"cls\":\"SWFClass*\",\"title\":\"UIRobot Sample?\"}],\"ctrl\":[" + TextName + "]}";
            string absentControl = SampleAppFixture.Selector("{\"cid\":50000,\"aid\":\"buttonMissing\"}");
            // Child windows that are absent are searched for among all descendants, which ends.
            string absentChild = "{\"wnd\":[" + SampleAppFixture.Window + ",{\"cls\":\"Missing\"}]}";
            string absentChildOfAnyTitle = "{\"wnd\":[{\"app\":\"*\",\"cls\":\"SWFClass*.SampleApp.SampleForm\",\"title\":\"*\"},{\"cls\":\"Missing\"}]}";
            foreach (string selector in new[] { absentWindow, absentControl, absentChild, absentChildOfAnyTitle, "{\"wnd\":[" })
            {
                Stopwatch watch = Stopwatch.StartNew();
                Assert.Null(_app.Robot.FindElement(selector, 1500));
                Assert.True(watch.ElapsedMilliseconds >= 1500);
            }
        }

        [Fact]
        public void FindingInAHungWindowRaisesHung()
        {
            // A queued sleep blocks the form's thread for 6 s, so the window stops answering.
            _app.Form.BeginInvoke(new Action(() => Thread.Sleep(6000)));
            try
            {
                // Raised as soon as the window fails to answer, not after the 15 s guard of a find.
                Stopwatch watch = Stopwatch.StartNew();
                AssertRaises("Core/Hung", () => _app.Robot.FindElement(SampleAppFixture.Selector(TextName), 5000));
                Assert.True(watch.ElapsedMilliseconds < 10000);
            }
            finally
            {
                // An empty Invoke returns only once the sleep is over, so later tests find the
                // window answering again.
                _app.Form.Invoke(new Action(() => { }));
            }
        }

        [Fact]
        public void TextRulesPickTheOccurrenceAndTheRuleAndReportAbsentText()
        {
            IUIRobotElement notes = _app.Find("{\"cid\":50004,\"aid\":\"textNotes\"}");
            // The third line's y is recorded first. The pointer then moves away, so the hover on
            // the third "line" by instr must bring it back to that same y.
            notes.TextHover("Third");
            int thirdLine = (int)JObject.Parse(_app.Robot.MouseGetPos())["y"];
            notes.TextHover("First");
            notes.TextHover("line", "instr", 3);
            Assert.Equal(thirdLine, (int)JObject.Parse(_app.Robot.MouseGetPos())["y"]);

            // Regex matching here ignores case, and ^ and $ fit a single line of the text. Instr
            // takes the same pattern literally and finds nothing.
            Assert.True(notes.TextExists("^second L\\w+$", "regex"));
            Assert.False(notes.TextExists("^second L\\w+$", "instr"));
            // Only three lines contain "line", so occurrence 4 does not exist.
            Assert.False(notes.TextExists("line", "regex", 4));

            // TextFind answers an absent text with an empty selector; TextClick raises.
            Assert.Equal("{}", notes.TextFind("Fourth"));
            AssertRaises("Text/StringTextNotFound", () => notes.TextClick("Fourth"));
        }

        [Fact]
        public void SelectionAndInputErrorsAreRaised()
        {
            IUIRobotElement list = _app.Find("{\"cid\":50008,\"aid\":\"listFruits\"}");
            // An absent text and an out-of-range index both raise StringItemNotExist.
            AssertRaises("UiElement/StringItemNotExist", () => list.UiElementSetSelect("Kiwi"));
            AssertRaises("UiElement/StringItemNotExist", () => list.UiElementSetSelect("[9]", "index"));

            IUIRobotElement status = _app.Find("{\"cid\":50020,\"aid\":\"labelStatus\"}");
            // Validated typing into the status label raises StringValidateError.
            AssertRaises("Keyboard/StringValidateError", () => status.KeyboardInputText("typed", true, 10, 10000, "{\"sSimulate\":\"message\",\"bValidate\":true}"));

            // A disabled OK button must make the click raise StringElementInvalid and leave the
            // counter unchanged. The finally block enables it again.
            OnForm("buttonOK", c => c.Enabled = false);
            try
            {
                int before = _app.Clicks();
                AssertRaises("Mouse/StringElementInvalid", () => _app.Find("{\"role\":\"ROLE_SYSTEM_PUSHBUTTON\",\"name\":\"OK\"}").MouseAction());
                Assert.Equal(before, _app.Clicks());
            }
            finally
            {
                OnForm("buttonOK", c => c.Enabled = true);
            }
        }

        [Fact]
        public void PluginsClimbToTheTopAndSkipBrokenSupportFolders()
        {
            // Ancestor 4 of the cell is the HTML element. Asking for 40 levels stops at that top
            // element and gives the same selector.
            IUIRobotElement cell = _app.Robot.FindElement("{\"wnd\":[" + SampleAppFixture.Browser + "],\"html\":{\"tagName\":\"TD\",\"idx\":2}}", 5000);
            string top = cell.UiElementGetAncestor(4);
            Assert.Contains("\"tagName\":\"HTML\"", top);
            Assert.Equal(top, cell.UiElementGetAncestor(40));

            // support/nokey lacks process_filter, support/nomodule names a missing file and
            // support/off has on_off 0: none serves its field, and the view is found as itself.
            foreach (string field in new[] { "nokey", "nomodule", "off" })
            {
                IUIRobotElement view = _app.Robot.FindElement("{\"wnd\":[" + SampleAppFixture.Browser + "],\"" + field + "\":{\"tagName\":\"P\",\"id\":\"status\"}}", 5000);
                Assert.Equal(_app.Handle("browserPage"), view.GetValidHandle());
                Assert.DoesNotContain(field, view.GetSelector());
            }
            // The working web field still finds its element alongside the broken folders.
            Assert.NotNull(_app.Robot.FindElement("{\"wnd\":[" + SampleAppFixture.Browser + "],\"web\":[{\"tag\":\"P\",\"id\":\"status\"}]}", 5000));
        }
    }
}
