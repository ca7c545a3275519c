/*
 * Loads the example page and checks the web part's rendered message and the heading that opens its
 * tool pane.
 */
using Xunit;

namespace BriroMex.Tests
{
    [Collection("site")]
    public class WebPartTests
    {
        private readonly ExampleSite site;

        public WebPartTests(ExampleSite site)
        {
            this.site = site;
        }

        [Fact]
        public void ShowsTrialExpiredInRed_AndItsToolPaneStartsWithTheCrossViewToolPart()
        {
            Browser browser = new Browser(site);
            browser.Get("default.aspx");

            // The message is the first span inside the element with id BriroMex1, and its inline
            // style must set the color Red.
            var message = browser.Page.GetElementbyId("BriroMex1").SelectSingleNode(".//span");
            Assert.Equal("Trial version expired", message.InnerText);
            Assert.Contains("color:Red", message.GetAttributeValue("style", ""));
            Assert.Equal("Cross View Settings", browser.Page.GetElementbyId("ToolPane1").SelectSingleNode("h3").InnerText);
        }
    }
}
