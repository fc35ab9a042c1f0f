/*
 * Each test joins the browser view's window part with a plugin field, then types, clicks, checks,
 * selects or scrapes on the page and reads the result back. Page elements found this way report
 * the view's own window handle, so the page is reached through that one control.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace UIRobotCore.Tests
{
    /// <summary>
    /// Plugin elements on the page of the sample window's browser view: "html" selectors through
    /// the dotnet module (support/html), "web" selectors through the stdc module (support/web).
    /// </summary>
    [Collection("Desktop")]
    public class PluginTests
    {

        private readonly SampleAppFixture _app;

        public PluginTests(SampleAppFixture app)
        {
            _app = app;
        }

        private IUIRobotElement Find(string field, string part)
        {
            // The part is inserted raw after its field name, so it must already be JSON: an object
            // for html, or an array of tag steps for web. NotNull makes a failed find fail right
            // here.
            IUIRobotElement element = _app.Robot.FindElement("{\"wnd\":[" + SampleAppFixture.Browser + "],\"" + field + "\":" + part + "}", 5000);
            Assert.NotNull(element);
            return element;
        }

        [Fact]
        public void HtmlElementsAreFoundAndDriven()
        {
            IUIRobotElement q = Find("html", "{\"tagName\":\"INPUT\",\"id\":\"q\"}");
            q.KeyboardInputText("pear", true, 10, 10000, "{\"sSimulate\":\"uia\",\"bValidate\":true}");
            Assert.Equal("pear", q.UiElementGetValue());

            Find("html", "{\"tagName\":\"BUTTON\",\"id\":\"go\"}").MouseAction();
            // The status text holds the typed value, which shows that the input, the click and the
            // value read all act on the same page.
            Assert.Equal("Searched: pear", Find("html", "{\"tagName\":\"P\",\"id\":\"status\"}").UiElementGetValue());
            Assert.Equal(_app.Handle("browserPage"), q.GetValidHandle());
        }

        [Fact]
        public void StdcModuleServesItsOwnField()
        {
            IUIRobotElement check = Find("web", "[{\"tag\":\"BODY\"},{\"tag\":\"INPUT\",\"id\":\"fresh\"}]");
            check.UiElementSetCheck(true);
            Assert.True(check.UiElementGetCheck());
            check.UiElementSetCheck(false);
            Assert.False(check.UiElementGetCheck());

            IUIRobotElement color = Find("web", "[{\"tag\":\"SELECT\",\"id\":\"color\"}]");
            // Selecting "Red" and "Blue" by text reads back as indices 0 and 2, in the select's
            // option order.
            color.UiElementSetSelect("[\"Red\",\"Blue\"]", "text");
            Assert.Equal("[0,2]", color.UiElementGetSelect("index"));

            // ExtractTable with an empty column list gives the table's cell texts row by row. The
            // result is compared as compact JSON.
            JArray rows = JArray.Parse(Find("web", "[{\"tag\":\"TABLE\",\"id\":\"fruits\"}]").UiElementDataScrap("{\"ExtractTable\":1,\"Columns\":[]}"));
            Assert.Equal("[[\"Apple\",\"1.20\"],[\"Banana\",\"0.50\"],[\"Cherry\",\"3.00\"]]", rows.ToString(Newtonsoft.Json.Formatting.None));
        }
    }
}
