/*
 * Exercises robot-level calls that are not tied to one element: finding by selector or handle,
 * finding several at once, existence checks and waits, scraping across pages, mouse moves, clicks,
 * drags and wheel, the busy cursor and keyboard input. Control parts are turned into full
 * selectors with SampleAppFixture.Selector. Results are checked against the form's status, drag
 * and numeric properties.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace UIRobotCore.Tests
{
    [Collection("Desktop")]
    public class RobotTests
    {
        private const string TextName = "{\"cid\":50004,\"aid\":\"textName\"}";
        private const string Missing = "{\"cid\":50000,\"aid\":\"buttonMissing\"}";

        private readonly SampleAppFixture _app;

        public RobotTests(SampleAppFixture app)
        {
            _app = app;
        }

        /// <summary>
        /// The element is disposed after its rectangle is read, so only the parsed JSON leaves the
        /// helper.
        /// </summary>
        private JObject ScreenRect(string ctrl)
        {
            using (IUIRobotElement e = _app.Find(ctrl))
            {
                return JObject.Parse(e.UiElementGetRect("screen"));
            }
        }

        /// <summary>
        /// Centres use integer division: x 10 and width 75 give 47.
        /// </summary>
        private static int CenterX(JObject r) { return (int)r["x"] + (int)r["width"] / 2; }
        private static int CenterY(JObject r) { return (int)r["y"] + (int)r["height"] / 2; }

        [Fact]
        public void FindsElementsBySelectorAndByHandle()
        {
            int handle = _app.Handle("textName");
            Assert.Equal(handle, _app.Find(TextName).GetValidHandle());
            Assert.NotNull(_app.Robot.FindElement(SampleAppFixture.Selector(TextName), 500));
            Assert.Equal(handle, _app.Robot.UiElementFromHandle(handle).GetValidHandle());

            // UiElementFindAll takes a JSON array of selectors and must return the elements in the
            // same order.
            IUIRobotElement[] all = _app.Robot.UiElementFindAll("[" + SampleAppFixture.Selector(TextName) + "," + SampleAppFixture.Selector("{\"cid\":50000,\"aid\":\"buttonOK\"}") + "]");
            Assert.Equal(new[] { handle, _app.Handle("buttonOK") }, all.Select(e => e.GetValidHandle()));
            // An absent control gives null rather than an exception.
            Assert.Null(_app.Robot.UiElementFind(SampleAppFixture.Selector(Missing)));
        }

        [Fact]
        public void ExistsAndWaitsForShowAndHide()
        {
            Assert.True(_app.Robot.UiElementExists(SampleAppFixture.Selector(TextName)));
            Assert.False(_app.Robot.UiElementExists(SampleAppFixture.Selector(Missing)));

            // A hide wait on an absent control and a show wait on a present one return without
            // raising. A show wait that never succeeds throws with source StringWaitTimeout, and
            // only after the full 2000 ms.
            _app.Robot.UiElementWait(SampleAppFixture.Selector(Missing), "hide", 2000);
            _app.Robot.UiElementWait(SampleAppFixture.Selector(TextName), "show", 2000);

            Stopwatch watch = Stopwatch.StartNew();
            UIRobotException ex = Assert.Throws<UIRobotException>(() => _app.Robot.UiElementWait(SampleAppFixture.Selector(Missing), "show", 2000));
            Assert.Equal("UiElement/StringWaitTimeout", ex.Source);
            Assert.True(watch.ElapsedMilliseconds >= 2000);
        }

        [Fact]
        public void ScrapsTheGridOverTwoPages()
        {
            // With the Next button as the link and at most 2 pages, the rows of both pages come
            // back joined in order: six fruits, with the name in cell 1 and the price in cell 2.
            string options = "{\"objNextLinkElement\":" + SampleAppFixture.Selector("{\"cid\":50000,\"aid\":\"buttonNext\"}") + ",\"iMaxNumberOfPage\":2}";
            JArray rows = JArray.Parse(_app.Robot.UiElementDataScrap(SampleAppFixture.Selector("{\"cid\":50036,\"aid\":\"gridFruits\"}"), "{}", options));

            Assert.Equal(new[] { "Apple", "Banana", "Cherry", "Date", "Elderberry", "Fig" }, rows.Select(row => (string)row[1]));
            Assert.Equal("4.10", (string)rows[4][2]);
        }

        [Fact]
        public void MovesAndClicksTheMouse()
        {
            JObject ok = ScreenRect("{\"cid\":50000,\"aid\":\"buttonOK\"}");
            string before = _app.Form.StatusText;

            _app.Robot.MouseMove(CenterX(ok), CenterY(ok));
            JObject pos = JObject.Parse(_app.Robot.MouseGetPos());
            Assert.Equal(CenterX(ok), (int)pos["x"]);
            Assert.Equal(CenterY(ok), (int)pos["y"]);

            _app.Robot.MouseClick();
            // The status reads "Clicks: N". N is parsed from the second word and must have risen
            // by one.
            Assert.Equal("Clicks: " + (int.Parse(before.Split(' ')[1]) + 1), _app.Form.StatusText);
        }

        [Fact]
        public void DragsAndWheelsTheMouse()
        {
            JObject panel = ScreenRect("{\"cid\":50033,\"aid\":\"panelDrag\"}");
            int x = (int)panel["x"], y = (int)panel["y"];
            _app.Robot.MouseDrag(x + 20, y + 30, x + 120, y + 80);
            // Only tokens that start with a digit are kept, giving start x, start y, end x, end y.
            // The deltas must be 100 and 50, matching the move from +20,+30 to +120,+80.
            int[] drag = _app.Form.DragText.Split(' ', ',').Where(s => s.Length > 0 && char.IsDigit(s[0])).Select(int.Parse).ToArray();
            Assert.Equal(new[] { 100, 50 }, new[] { drag[2] - drag[0], drag[3] - drag[1] });
            _app.Robot.MouseDrag(x + 20, y + 30, x + 120, y + 80, "right");
            Assert.StartsWith("Right drag", _app.Form.DragText);

            JObject numeric = ScreenRect("{\"aid\":\"numericWheel\",\"cid\":50033}");
            decimal value = _app.Form.NumericValue;
            // The wheel acts where the pointer is, so the pointer is moved over the numeric box
            // first. Two notches must add 2 to its value.
            _app.Robot.MouseMove(CenterX(numeric), CenterY(numeric));
            _app.Robot.MouseWheel(2, null);
            Assert.Equal(value + 2, _app.Form.NumericValue);
        }

        [Fact]
        public void WaitsWhileTheCursorIsBusy()
        {
            JObject busy = ScreenRect("{\"cid\":50000,\"aid\":\"buttonBusy\"}");
            _app.Robot.MouseMove(CenterX(busy), CenterY(busy));
            _app.Robot.MouseClick();
            // Clicking the busy button makes the cursor busy. The idle wait must then end between
            // 1 and 5 seconds and leave the cursor idle.
            Assert.True(_app.Robot.MouseIsBusy());

            Stopwatch watch = Stopwatch.StartNew();
            _app.Robot.MouseWaitCursorIdle(10000);
            Assert.False(_app.Robot.MouseIsBusy());
            Assert.InRange(watch.ElapsedMilliseconds, 1000, 5000);
        }

        [Fact]
        public void TypesAndPressesKeysAtTheForegroundWindow()
        {
            using (IUIRobotElement e = _app.Find(TextName))
            {
                // The box is cleared by typing empty text with replace set. The robot then types
                // "abc" at the foreground window, and key 8 drops the "c", leaving "ab".
                e.KeyboardInputText("", true);
                _app.Robot.KeyboardInput("abc");
                _app.Robot.KeyboardPress(8);
                Assert.Equal("ab", e.UiElementGetValue());
            }
        }
    }
}
