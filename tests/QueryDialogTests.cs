/*
 * Drives the query builder dialog and checks the CAML Where it builds, the rows it lists and the
 * helper text it hands back. Open loads the dialog, prefilled from Q when one is given, and then
 * posts the Projects list, so every test starts with that list's fields on offer. Q and
 * tbQueryHelper share one format: conditions are joined by '~', and each condition is its display
 * text, then '^', then its CAML fragment. Every condition after the first has its And or Or in
 * front of its text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace BriroMex.Tests
{
    /// <summary>The query builder dialog, _layouts/BriroMex/CrossViewQuery.aspx, on the Projects list.</summary>
    [Collection("site")]
    public class QueryDialogTests
    {
        private const string Dialog = "_layouts/BriroMex/CrossViewQuery.aspx";
        /// <summary>
        /// CAML fragments of the two conditions that the prefill test puts into Q; removal picks a
        /// row by its fragment.
        /// </summary>
        private const string TitleContains = "<Contains><FieldRef Name=\"Title\"/><Value Type=\"Text\">x</Value></Contains>";
        private const string StatusIsDone = "<Eq><FieldRef Name=\"Status\"/><Value Type=\"Choice\">Done</Value></Eq>";
        private readonly Browser browser;

        public QueryDialogTests(ExampleSite site)
        {
            browser = new Browser(site);
        }

        private void Open(string q = null)
        {
            // Q is escaped once for the URL, whereas F in the fields dialog is escaped twice.
            browser.Get(Dialog + (q == null ? "" : "?Q=" + Uri.EscapeDataString(q)));
            browser.Post("cbLists", "cbLists", "6e40506d-db51-47fc-9955-077c3fb28143");
        }

        /// <summary>Picks the field and the condition, each posting back, then the value, and adds the row.</summary>
        private void Add(string field, string condition, string choice, string editor, string value, string andOr = null)
        {
            // Option values are looked up by their text on the page that the previous post
            // returned, so the field has to be posted before the condition's options can be found.
            browser.Post("cbFields", "cbFields", browser.ItemValue("cbFields", field));
            browser.Post("cbCondition", "cbCondition", browser.ItemValue("cbCondition", condition));
            List<string> changes = new List<string>();
            if (choice != null)
            {
                // The choice is posted back alone first, then sent again in the last post together
                // with the editor's value, the And/Or and the add button.
                browser.Post("cbValue", "cbValue", choice);
                changes.AddRange(new[] { "cbValue", choice });
            }
            if (editor != null)
                changes.AddRange(new[] { editor, value });
            if (andOr != null)
                changes.AddRange(new[] { "cbAndOr", andOr });
            browser.Post("btnAddCondition", changes.ToArray());
        }

        /// <summary>The query's Where, without the indentation that the dialog adds.</summary>
        private string Query()
        {
            // Parsing and writing without formatting gives a single line, and the replace turns
            // XElement's <FieldRef Name="Title" /> form into the <FieldRef Name="Title"/> used in
            // the expected strings.
            return XElement.Parse(browser.Value("tbQuery")).ToString(SaveOptions.DisableFormatting).Replace(" />", "/>");
        }

        [Fact]
        public void NestsASecondConditionUnderItsAndOr()
        {
            Open();
            // The & in the value must be entity-encoded in the CAML but shown plainly in the row
            // text.
            Add("Title", "Contains", null, "tbValue", "a & b");
            // A second condition added with Or wraps both fragments in one <Or> inside <Where>,
            // and its row text starts with Or.
            Add("Status", "Equal", "Active", null, null, "Or");

            Assert.Equal(new List<string> { "Title Contains a & b", "Or Status Equal Active" }, browser.Items("cbSelectedFields"));
            Assert.Equal("<Where><Or><Contains><FieldRef Name=\"Title\"/><Value Type=\"Text\">a &amp; b</Value></Contains>"
                + "<Eq><FieldRef Name=\"Status\"/><Value Type=\"Choice\">Active</Value></Eq></Or></Where>", Query());
            Assert.Equal("Title Contains a & b^<Contains><FieldRef Name=\"Title\"/><Value Type=\"Text\">a &amp; b</Value></Contains>"
                + "~Or Status Equal Active^<Eq><FieldRef Name=\"Status\"/><Value Type=\"Choice\">Active</Value></Eq>", browser.Value("tbQueryHelper"));
        }

        /// <summary>
        /// Each case picks a field type and a way to enter the value: typed into tbValue, chosen in
        /// cbValue, or chosen in cbValue and then entered in dtPicker or uPicker. For example,
        /// Budget with " 1000 " is trimmed to Number 1000, a date picked for the date-only Due
        /// field is written as DateTime at 12:00:00Z, Approved Yes becomes Boolean 1, and Is null
        /// has no Value element.
        /// </summary>
        [Theory]
        [InlineData("Budget", "Greater than", null, "tbValue", " 1000 ", "<Gt><FieldRef Name=\"Budget\"/><Value Type=\"Number\">1000</Value></Gt>")]
        [InlineData("Cost", "Lower than", null, "tbValue", "99.5", "<Lt><FieldRef Name=\"Cost\"/><Value Type=\"Currency\">99.5</Value></Lt>")]
        [InlineData("Due Date", "Equal", "[TODAY]", null, null, "<Eq><FieldRef Name=\"Due\"/><Value Type=\"DateTime\">[TODAY]</Value></Eq>")]
        [InlineData("Due Date", "Greater than or equal", "Select Date", "dtPicker", "2027-03-05", "<Geq><FieldRef Name=\"Due\"/><Value Type=\"DateTime\">2027-03-05T12:00:00Z</Value></Geq>")]
        [InlineData("Review", "Lower than or equal", "Select Date Time", "dtPicker", "2027-03-05 14:07", "<Leq><FieldRef Name=\"Review\"/><Value Type=\"DateTime\">2027-03-05T14:07:00Z</Value></Leq>")]
        [InlineData("Owner", "Equal", "[ME]", null, null, "<Eq><FieldRef Name=\"Owner\"/><Value Type=\"User\">[ME]</Value></Eq>")]
        [InlineData("Owner", "Not equal", "Select User", "uPicker", "EXAMPLE\\bob", "<Neq><FieldRef Name=\"Owner\"/><Value Type=\"User\">EXAMPLE\\bob</Value></Neq>")]
        [InlineData("Department", "Equal", "Research", null, null, "<Eq><FieldRef Name=\"Department\"/><Value Type=\"Lookup\">Research</Value></Eq>")]
        [InlineData("Approved", "Equal", "Yes", null, null, "<Eq><FieldRef Name=\"Approved\"/><Value Type=\"Boolean\">1</Value></Eq>")]
        [InlineData("Logo", "Is null", null, null, null, "<IsNull><FieldRef Name=\"Logo\"/></IsNull>")]
        public void BuildsTheConditionForEachKindOfField(string field, string condition, string choice, string editor, string value, string expected)
        {
            Open();
            Add(field, condition, choice, editor, value);

            Assert.Equal("<Where>" + expected + "</Where>", Query());
        }

        [Fact]
        public void PrefillsFromQ_AndRemovingTheFirstConditionDropsTheAndOrOfTheNext()
        {
            // The prefilled Q joins two conditions with And, so removing the first must drop that
            // And from the remaining row and from the CAML, leaving a single Eq under Where.
            Open("Title Contains x^" + TitleContains + "~And Status Equal Done^" + StatusIsDone);
            Assert.Equal(new List<string> { "Title Contains x", "And Status Equal Done" }, browser.Items("cbSelectedFields"));

            browser.Post("btnRemoveFields", "cbSelectedFields", TitleContains);
            Assert.Equal(new List<string> { "Status Equal Done" }, browser.Items("cbSelectedFields"));
            Assert.Equal("<Where>" + StatusIsDone + "</Where>", Query());

            browser.Post("btnClearFields");
            Assert.Empty(browser.Items("cbSelectedFields"));
            // Clearing empties tbQuery entirely rather than leaving an empty Where.
            Assert.Equal("", browser.Value("tbQuery"));
        }

        [Fact]
        public void ShowsTheConditionsOfQAsText_AndHandsThemBackUnchanged()
        {
            // The display text holds raw markup while the fragment holds it entity-encoded; the
            // text must show literally and the whole helper must come back character for
            // character.
            const string q = "Title Contains <b>x</b>^<Contains><FieldRef Name=\"Title\"/><Value Type=\"Text\">&lt;b&gt;x&lt;/b&gt;</Value></Contains>";
            Open(q);

            Assert.Equal(new List<string> { "Title Contains <b>x</b>" }, browser.Items("cbSelectedFields"));
            Assert.Equal(q, browser.Value("tbQueryHelper"));
        }

        [Fact]
        public void OffersTheLookupValuesThatTheUserMayView_OneWithoutTextAmongThem()
        {
            Open();
            browser.Post("cbFields", "cbFields", browser.ItemValue("cbFields", "Department"));
            // The condition is posted by its option value, the CAML element name Eq, rather than
            // by its text.
            browser.Post("cbCondition", "cbCondition", "Eq");

            // The last lookup item has no text, and it must still appear as an empty option.
            Assert.Equal(new List<string> { "Sales", "Research", "" }, browser.Items("cbValue"));
        }

        [Fact]
        public void RefusesARowWithoutItsFieldOrValue()
        {
            Open();
            browser.Post("btnAddCondition");
            Assert.Contains("Field is not selected", browser.Page.DocumentNode.InnerText);

            // A value of only a space is refused as missing.
            Add("Budget", "Equal", null, "tbValue", " ");
            Assert.Contains("Value is not selected", browser.Page.DocumentNode.InnerText);
            Assert.Empty(browser.Items("cbSelectedFields"));
        }

        [Fact]
        public void LeavesOutTheWebsAndListsThatTheUserMayNotView()
        {
            // Without Open no list is posted, so only the web and list boxes are checked.
            browser.Get(Dialog);
            Assert.Equal(new List<string> { "Home", "Team" }, browser.Items("cbWebs"));

            browser.Post("cbWebs", "cbWebs", "2b68e32f-9559-4321-81eb-bb5deecfda5f");
            // The whole list is asserted here, so Team offers this user only Announcements.
            Assert.Equal(new List<string> { "Announcements" }, browser.Items("cbLists"));
        }
    }
}
