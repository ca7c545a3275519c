/*
 * Posts the tool part's OK on the example page with chosen settings, then loads the page again
 * with a GET to check what was stored. Controls are addressed by ids such as tbRowsLimit or by
 * names such as Select Sorting Direction. The tests cover plain values, values that must pass
 * through unchanged, a rejected number and choices kept across a second OK.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace BriroMex.Tests
{
    /// <summary>The Cross View tool part on the example page: its OK writes the settings back to the part.</summary>
    [Collection("site")]
    public class ToolPaneTests
    {
        private readonly Browser browser;

        public ToolPaneTests(ExampleSite site)
        {
            browser = new Browser(site);
            // Loading the page first gives each test's posts a form to post back.
            browser.Get("default.aspx");
        }

        [Fact]
        public void OkWritesTheSettingsBack_AndAReloadShowsThem()
        {
            // The checkbox is posted as on, and the reloaded page shows it as a checked input.
            browser.Post("btnApply", "tbRowsLimit", "50", "tbPageRowsLimit", "10", "cbGroupBy", "Web",
                "Select Sorting Direction", "Desc", "Select search scope", "Entire Site Collection", "Filter By Audience", "on");
            browser.Get("default.aspx");

            Assert.Equal("50", browser.Value("tbRowsLimit"));
            Assert.Equal("10", browser.Value("tbPageRowsLimit"));
            Assert.Equal("Web", browser.Value("cbGroupBy"));
            Assert.Equal("Desc", browser.Value("Select Sorting Direction"));
            Assert.Equal("Entire Site Collection", browser.Value("Select search scope"));
            Assert.NotNull(browser.Control("Filter By Audience").SelectSingleNode("descendant-or-self::input[@checked]"));
        }

        [Fact]
        public void AnOkThatLeavesTheFieldsAndHelperQuery_KeepsThemAsTheyWere()
        {
            // Both values contain '+', which would become a space if they were form-decoded
            // instead of unescaped.
            const string fields = "Cost + Tax;Cost;Currency;True|";
            const string helper = "Title Contains a + b^<Contains><FieldRef Name=\"Title\"/><Value Type=\"Text\">a + b</Value></Contains>";
            // Posted URL-escaped, and the reloaded boxes are unescaped again before the
            // comparison.
            browser.Post("btnApply", "tbFields", Uri.EscapeDataString(fields), "tbHelperQuery", Uri.EscapeDataString(helper));
            browser.Get("default.aspx");
            // This second OK does not name either box, so both must keep their stored values
            // unchanged.
            browser.Post("btnApply");
            browser.Get("default.aspx");

            Assert.Equal(fields, Uri.UnescapeDataString(browser.Value("tbFields")));
            Assert.Equal(helper, Uri.UnescapeDataString(browser.Value("tbHelperQuery")));
        }

        [Fact]
        public void ARowsLimitThatIsNoNumber_KeepsThePreviousOne()
        {
            browser.Post("btnApply", "tbRowsLimit", "50");
            // Text that is not a number leaves the stored limit at 50 rather than failing or
            // resetting it.
            browser.Post("btnApply", "tbRowsLimit", "abc");
            browser.Get("default.aspx");

            Assert.Equal("50", browser.Value("tbRowsLimit"));
        }

        [Theory]
        [InlineData("None", "")]
        [InlineData("Web", "")]
        [InlineData("List", "")]
        [InlineData("Web & List", "")]
        [InlineData("Field", "Status")]
        public void GroupByShowsAgainAsChosen_WithTheFieldBoxOnlyForField(string groupBy, string field)
        {
            // Storing Field with Title first means each case changes away from a grouping that had
            // a field.
            browser.Post("btnApply", "cbGroupBy", "Field", "tbGroupByField", "Title");
            browser.Post("btnApply", "cbGroupBy", groupBy, "tbGroupByField", field);
            browser.Get("default.aspx");

            Assert.Equal(groupBy, browser.Value("cbGroupBy"));
            Assert.Equal(field, browser.Value("tbGroupByField"));
            // The box is enabled only for Field, where it shows the posted Status.
            Assert.Equal(groupBy == "Field", browser.Enabled("tbGroupByField"));
        }

        [Fact]
        public void ListsTheVisibleContentTypes_AndKeepsTheOtherChoices()
        {
            Assert.Equal(new List<string> { "All Content Types", "Announcement", "Document", "Item" }, browser.Items("Select content type"));

            browser.Post("btnApply", "Select content type", "0x0101", "Select list type", "1",
                "Use Picture Description as link", "Yes", "Select search scope", "Current Site and Sub Sites",
                "Select Sorting Direction", "Desc");
            // The second OK changes only the sort direction, and the choices from the first OK
            // must survive it.
            browser.Post("btnApply", "Select Sorting Direction", "Asc");
            browser.Get("default.aspx");

            Assert.Equal("0x0101", browser.Value("Select content type"));
            Assert.Equal("1", browser.Value("Select list type"));
            Assert.Equal("Yes", browser.Value("Use Picture Description as link"));
            Assert.Equal("Current Site and Sub Sites", browser.Value("Select search scope"));
            Assert.Equal("Asc", browser.Value("Select Sorting Direction"));
        }
    }
}
