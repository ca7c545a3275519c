// Stand-in for SharePoint 2010's Microsoft.SharePoint.WebControls, not SharePoint: only the
// members that this project calls, on ASP.NET's own controls.
using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>A GridView that keeps the grouping and filtering settings it is given.</summary>
    public class SPGridView : GridView
    {
        public bool AllowFiltering { get; set; }
        public string FilteredDataSourcePropertyName { get; set; }
        public string FilteredDataSourcePropertyFormat { get; set; }
        public string FilterDataFields { get; set; }
        public bool AllowGrouping { get; set; }
        public bool AllowGroupCollapse { get; set; }
        public string GroupField { get; set; }
        public bool DisplayGroupFieldName { get; set; }
        public string GroupFieldDisplayName { get; set; }
        public string GroupImageDescriptionField { get; set; }
    }

    /// <summary>A page under _layouts.</summary>
    public class LayoutsPageBase : Page
    {
    }

    /// <summary>A date input: the date (and time, unless DateOnly) that the user types.</summary>
    public class DateTimeControl : TextBox
    {
        public bool DateOnly { get; set; }

        public bool IsDateEmpty
        {
            get { DateTime date; return !DateTime.TryParse(Text, out date); }
        }

        public DateTime SelectedDate
        {
            get { return DateOnly ? DateTime.Parse(Text).Date : DateTime.Parse(Text); }
        }
    }

    /// <summary>An account input: the accounts that the user types, separated by commas.</summary>
    public class PeopleEditor : TextBox
    {
        public bool MultiSelect { get; set; }

        public string CommaSeparatedAccounts
        {
            get { return Text.Trim(); }
        }
    }
}
