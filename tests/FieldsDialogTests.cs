/*
 * Drives the field chooser dialog with GET and postback requests against the shared example site,
 * then reads back the option texts and values of its list boxes. Each test opens the dialog with
 * an F value, which is a '|'-separated list of fields written as display name;inner
 * name;type;flag. A selected field's option value drops the display name, so Title;Title;Text;True
 * becomes Title;Text;True. Moves and removals address a field by that value.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace BriroMex.Tests
{
    /// <summary>The field chooser dialog, _layouts/BriroMex/CrossViewConfig.aspx.</summary>
    [Collection("site")]
    public class FieldsDialogTests
    {
        private const string Dialog = "_layouts/BriroMex/CrossViewConfig.aspx";
        /// <summary>
        /// Id of the Projects list on the example site; posting it as cbLists fills cbFields with
        /// that list's fields.
        /// </summary>
        private const string Projects = "6e40506d-db51-47fc-9955-077c3fb28143";
        private readonly Browser browser;

        public FieldsDialogTests(ExampleSite site)
        {
            browser = new Browser(site);
        }

        /// <summary>F as the client script sends it: ASP.NET decodes it once and FieldsConfig once more.</summary>
        private void Open(string fields)
        {
            browser.Get(Dialog + "?F=" + Uri.EscapeDataString(Uri.EscapeDataString(fields)));
        }

        [Fact]
        public void AddsTheCheckedFieldsAfterThoseOfF_AndMovesOneUp()
        {
            Open("Title;Title;Text;True");
            // The list is posted first so that cbFields holds the items whose ids the next post
            // looks up.
            browser.Post("cbLists", "cbLists", Projects);
            // Budget is checked before Due Date, so both are appended after Title in that order;
            // moving Due Date up then gives Title, Due Date, Budget.
            browser.Post("btnAddFields", browser.ItemId("cbFields", "Budget"), "Budget;Number;True", browser.ItemId("cbFields", "Due Date"), "Due;DateOnly;True");
            browser.Post("btnMoveUp", "cbSelectedFields", "Due;DateOnly;True");

            Assert.Equal(new List<string> { "Title", "Due Date", "Budget" }, browser.Items("cbSelectedFields"));
            // Title came from F, and its option value is F's entry without the leading display
            // name.
            Assert.Equal("Title;Text;True", browser.ItemValue("cbSelectedFields", "Title"));
        }

        [Fact]
        public void ListsTheWebsListsAndFieldsToChooseFrom()
        {
            Open("");

            Assert.Equal(new List<string> { "Home", "Team" }, browser.Items("cbWebs"));
            Assert.Equal(new List<string> { "Departments", "Projects", "Documents" }, browser.Items("cbLists"));

            browser.Post("cbLists", "cbLists", Projects);
            Assert.Equal(new List<string> { "Title", "Description", "Budget", "Cost", "Due Date", "Review", "Status", "Tags",
                "Department", "Owner", "Approved", "Logo" }, browser.Items("cbFields"));
            // Option values use the inner name, which can differ from the display name: Due Date
            // is stored as Due.
            Assert.Equal("Due;DateOnly;True", browser.ItemValue("cbFields", "Due Date"));
            Assert.Equal("Review;DateTime;True", browser.ItemValue("cbFields", "Review"));

            browser.Post("cbLists", "cbLists", "04698ff0-7ab5-46b2-a6ca-81bb1b7192a5");
            Assert.Equal(new List<string> { "Name", "Title" }, browser.Items("cbFields"));

            // Changing the web refills cbLists, and cbFields follows the list now at the top.
            browser.Post("cbWebs", "cbWebs", "2b68e32f-9559-4321-81eb-bb5deecfda5f");
            Assert.Equal("Announcements", browser.Items("cbLists")[0]);
            Assert.Equal(new List<string> { "Title", "Expires" }, browser.Items("cbFields"));
        }

        [Fact]
        public void ShowsTheNamesOfFAsText()
        {
            // F has two entries split at '|'; the first name carries markup that must come back as
            // literal text, not as parsed elements.
            Open("a & <b>x</b>;x;Text;True|Title;Title;Text;True");

            Assert.Equal(new List<string> { "a & <b>x</b>", "Title" }, browser.Items("cbSelectedFields"));
        }

        [Fact]
        public void MovesNoFieldPastTheEnds_RemovesOneAndClearsAll()
        {
            // The trailing '|' adds no empty fourth field.
            Open("A;a;Text;True|B;b;Text;True|C;c;Text;True|");

            // Moving the first field up and the last field down both leave the order unchanged.
            browser.Post("btnMoveUp", "cbSelectedFields", "a;Text;True");
            browser.Post("btnMoveDown", "cbSelectedFields", "c;Text;True");
            Assert.Equal(new List<string> { "A", "B", "C" }, browser.Items("cbSelectedFields"));

            browser.Post("btnMoveDown", "cbSelectedFields", "a;Text;True");
            Assert.Equal(new List<string> { "B", "A", "C" }, browser.Items("cbSelectedFields"));

            browser.Post("btnRemoveFields", "cbSelectedFields", "c;Text;True");
            Assert.Equal(new List<string> { "B", "A" }, browser.Items("cbSelectedFields"));

            browser.Post("btnClearFields");
            Assert.Empty(browser.Items("cbSelectedFields"));
        }
    }
}
