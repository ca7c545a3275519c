/*
 * Feeds Util.GetData a small table of rows, each holding a web id, a list id and an item id,
 * together with column definitions, then checks the DataTable it returns. Each requested column
 * comes back under its inner name with a display string. A second column, named after the inner
 * name plus _plain, holds a typed or raw value. The culture is pinned to en-US around each call,
 * and rows that cannot be resolved are dropped.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Threading;
using Lorlevo.SPS2010.WebParts.BriroMex;
using Xunit;

namespace BriroMex.Tests
{
    /// <summary>Util.GetData on tests/data.xml, with the columns that the web part asks for.</summary>
    public class UtilTests
    {
        private const string Web = "0a0e6d3c-1b55-4c1e-9f37-2f0c1d9a7b01";
        private const string Orders = "5b8f3e2a-7c61-4d09-a4e2-9d1b6c3f8e02";

        private static FieldInfo Field(string display, string inner, string type, bool hidden = false)
        {
            return new FieldInfo { FieldDisplayName = display, FieldInnerName = inner, FieldType = type, Hidden = hidden };
        }

        private static DataTable Rows(params string[][] rows)
        {
            // Each row array must follow this column order: web id, list id, item id, all as
            // strings.
            DataTable table = new DataTable();
            table.Columns.Add("WebId");
            table.Columns.Add("ListId");
            table.Columns.Add("ID");
            foreach (string[] row in rows)
                table.Rows.Add(row);
            return table;
        }

        private static DataTable GetData(bool pictureDescriptionAsLink, List<FieldInfo> columns, params string[][] rows)
        {
            // With en-US, 9.5 keeps its dot and dates read month/day/year with AM or PM; the
            // finally restores the caller's culture even if GetData throws.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            try
            {
                return Util.GetData("http://tests", Rows(rows), columns, wsrSearchScope.Site, pictureDescriptionAsLink);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void GivesEachFieldADisplayValueAndATypedPlainValue()
        {
            List<FieldInfo> columns = new List<FieldInfo>
            {
                Field("Title", "Title", "Text"),
                Field("Amount", "Amount", "Number"),
                Field("Unit Price", "Price", "Currency"),
                Field("Placed", "Placed", "DateTime"),
                Field("Due", "Due", "DateOnly"),
            };

            DataRow row = GetData(false, columns, new[] { Web, Orders, "1" }).Rows[0];

            Assert.Equal("First", row["Title"]);
            Assert.Equal("First", row["Title_plain"]);
            // Number and Currency give a display string and a double, DateTime and DateOnly a
            // formatted string and a DateTime, and Text the same string twice; Unit Price comes
            // back under its inner name Price.
            Assert.Equal("3", row["Amount"]);
            Assert.Equal(3.0, row["Amount_plain"]);
            Assert.Equal("9.5", row["Price"]);
            Assert.Equal(9.5, row["Price_plain"]);
            // DateTime shows date and time in the short en-US pattern, while DateOnly shows the
            // date alone.
            Assert.Equal("2/3/2026 2:05 PM", row["Placed"]);
            Assert.Equal(new DateTime(2026, 2, 3, 14, 5, 0), row["Placed_plain"]);
            Assert.Equal("3/1/2026", row["Due"]);
            Assert.Equal(new DateTime(2026, 3, 1), row["Due_plain"]);
        }

        [Fact]
        public void ShowsAnImageUrlAsThePicture_LinkedToAWebAddressDescriptionOnlyWhenAsked()
        {
            List<FieldInfo> columns = new List<FieldInfo> { Field("Photo", "Photo", "URL") };
            string[] first = { Web, Orders, "1" };
            string[] second = { Web, Orders, "2" };
            string[] script = { Web, Orders, "3" };

            DataTable plain = GetData(false, columns, first, second, script);
            // The same three items are read twice, once plain and once with pictures linked to
            // their description.
            DataTable linked = GetData(true, columns, first, second, script);

            Assert.Equal("<img border=\"0\" src=\"http://tests/a.png\"/>", plain.Rows[0]["Photo"]);
            Assert.Equal("<img border=\"0\" src=\"http://tests/b.png\"/>", plain.Rows[1]["Photo"]);
            // With linking, the first item's picture is wrapped in an anchor to its description,
            // and the other two items get no display value at all.
            Assert.Equal("<a href=\" http://tests/page\"><img border=\"0\" src=\"http://tests/a.png\"/></a>", linked.Rows[0]["Photo"]);
            Assert.Equal(DBNull.Value, linked.Rows[1]["Photo"]);
            Assert.Equal(DBNull.Value, linked.Rows[2]["Photo"]);
            // The plain value holds the image URL and the description joined by a comma and a
            // space.
            Assert.Equal("http://tests/a.png, http://tests/page", plain.Rows[0]["Photo_plain"]);
        }

        [Fact]
        public void FillsTheHiddenColumnsAndTheWebAndListColumnsFromTheItemsSource()
        {
            List<FieldInfo> columns = new List<FieldInfo>
            {
                Field("ID", "ID", null, true),
                Field("EncodedAbsUrl", "EncodedAbsUrl", null, true),
                Field("weburl", "weburl", null, true),
                Field("ListId", "ListId", null, true),
                Field("firstattachmenturl", "firstattachmenturl", null, true),
                Field("ContentTypeId", "ContentTypeId", null, true),
                Field("Web", "Web", null),
                Field("List", "List", null),
                Field("WebList", "WebList", null),
                Field("Title", "Title", null),
            };

            DataRow row = GetData(false, columns, new[] { Web, Orders, "1" }).Rows[0];

            Assert.Equal("1", row["ID"]);
            // The hidden ID gets a display value but no plain one.
            Assert.Equal(DBNull.Value, row["ID_plain"]);
            Assert.Equal("http://tests/Lists/Orders/1_.000", row["EncodedAbsUrl"]);
            Assert.Equal("http://tests", row["weburl"]);
            Assert.Equal(Orders, row["ListId"]);
            Assert.Equal("http://tests/Lists/Orders/Attachments/1/note.txt", row["firstattachmenturl"]);
            Assert.Equal("0x01", row["ContentTypeId"]);
            // Web, List and WebList come from the web and list that the row points at: the web's
            // name Root, the list's name Orders, and both joined by a space.
            Assert.Equal("Root", row["Web"]);
            Assert.Equal("Orders", row["List_plain"]);
            Assert.Equal("Root Orders", row["WebList"]);
            Assert.Equal("First", row["Title"]);
        }

        [Fact]
        public void DropsARowWhoseListIsGoneOrThatTheUserMayNotView_AndKeepsTheOthers()
        {
            List<FieldInfo> columns = new List<FieldInfo> { Field("Title", "Title", "Text") };

            // Of these four rows, the one in an unknown list and item 4 are dropped.
            DataTable table = GetData(false, columns,
                new[] { Web, Orders, "1" },
                new[] { Web, Guid.NewGuid().ToString(), "1" },
                new[] { Web, Orders, "4" },
                new[] { Web, Orders, "2" });

            Assert.Equal(2, table.Rows.Count);
            Assert.Equal("First", table.Rows[0]["Title"]);
            // The two kept rows stay in their input order.
            Assert.Equal("Second", table.Rows[1]["Title"]);
        }
    }
}
