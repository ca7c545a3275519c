/*
 * Builds one condition row of a SharePoint CAML query: the user picks a field, then a comparison,
 * then a value through whichever input suits the field's type. Each field item's value holds an
 * internal name and a type separated by ';'. Picking a field posts back, and FillCondition
 * rebuilds the comparisons. Picking a comparison runs FillValues, which shows the right value
 * input and, for choice and lookup fields, fills it from the list located by SiteURL, WebID and
 * ListID. GetCondition then reads every input and returns display text and a CAML fragment joined
 * by '|', or an empty string with ErrorInfo set.
 */
namespace Lorlevo.SPS2010.WebParts.BriroMex
{
	using System;
	using System.Linq;
	using System.Web;
	using System.Web.UI.WebControls.WebParts;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using Microsoft.SharePoint.WebPartPages;
	using Microsoft.SharePoint;
	using System.Security;
    using Microsoft.SharePoint.WebControls;


    public enum wsSortDirection{Asc, Desc}
    public enum wsrSearchScope {Site, SubTree, SiteCollection};


    public delegate void QueryStateEvent(object sender, QueryState arg);
    /// <summary>
    /// Argument passed to OnQueryState handlers; a handler sets FirstQueryRow, and GetAndOrVisible
    /// reads it back once the synchronous call returns.
    /// </summary>
    public class QueryState
    {
        public bool FirstQueryRow;
        public QueryState()
        {

        }
    }



	/// <summary>
	/// Composite control whose children are created in the constructor and laid out in a two-row
	/// table by CreateChildControls; INamingContainer prefixes the fixed child IDs, so several rows
	/// can share a page without ID clashes.
	/// </summary>
	[ToolboxData("<{0}:Condition runat=server></{0}:Condition>")]
	public class QueryCondition:WebControl, INamingContainer
	{
	#region Fields
		protected Table tblCondition;
		/// <summary>
		/// Nothing in this class adds items here, and Reset clears them. Each item value must
		/// contain a ';' followed by the type, because several methods read Split(';')[1]. Index 0
		/// counts as a placeholder, since SelectedIndex &lt;= 0 means no field.
		/// </summary>
		public DropDownList cbFields;
		protected DropDownList cbAndOr;
		protected DropDownList cbCondition;
        /// <summary>
        /// Shared value list for dates, users, booleans, choices and lookups; for date and user
        /// fields index 1 is the token entry and index 2 reveals a picker, the order GetCondition's
        /// switches rely on.
        /// </summary>
        protected DropDownList cbValue;
        protected TextBox tbValue;
        protected DateTimeControl dtPicker;
        protected PeopleEditor uPicker;

		/// <summary>
		/// Raised only from GetAndOrVisible; with no handler attached, the And/Or box stays hidden.
		/// </summary>
		public event QueryStateEvent OnQueryState;
        /// <summary>
        /// SiteURL, WebID and ListID together locate the list whose field definitions FillChoice,
        /// FillMultiChoice and FillLookup read, so they must be set before a comparison is chosen
        /// for such fields.
        /// </summary>
        string _SiteURL;
        public string SiteURL
        {
            get { return _SiteURL; }
            set { _SiteURL = value; }
        }
        Guid _WebID;
        public Guid WebID
        {
            get { return _WebID; }
            set { _WebID = value; }
        }
        Guid _ListID;
        public Guid ListID
        {
            get { return _ListID; }
            set { _ListID = value; }
        }

        /// <summary>
        /// Cleared at the start of each GetCondition and given a message whenever it returns an
        /// empty string, so callers check it after an empty result.
        /// </summary>
        string _ErrorInfo;
        public string ErrorInfo
        {
            get { return _ErrorInfo; }
            set { _ErrorInfo = value; }
        }

	#endregion

	#region Constructors
		/// <summary>
		/// Children are built here rather than in CreateChildControls, so handlers are wired and
		/// IDs are fixed before postback data and change events are processed. Only the field and
		/// condition lists start visible.
		/// </summary>
		public QueryCondition()
		{
            ErrorInfo = "";
			tblCondition = new Table();
            cbFields = new DropDownList();
            cbFields.ID = "cbFields";
            // Posting back on every change lets the server rebuild the condition list right after
            // a field is picked.
            cbFields.AutoPostBack = true;
            cbFields.SelectedIndexChanged += new EventHandler(cbFields_SelectedIndexChanged);
            cbFields.Width = Unit.Pixel(160);

            cbCondition = new DropDownList();
            cbCondition.Width = Unit.Pixel(160);
            cbCondition.AutoPostBack = true;
            cbCondition.SelectedIndexChanged += new EventHandler(cbCondition_SelectedIndexChanged);
            cbCondition.ID = "cbCondition";

            cbValue = new DropDownList();
            cbValue.Width = Unit.Pixel(120);
            cbValue.ID = "cbValue";
            cbValue.AutoPostBack = true;
            cbValue.SelectedIndexChanged += new EventHandler(cbValue_SelectedIndexChanged);
            cbValue.Visible = false;

            tbValue = new TextBox();
            tbValue.Width = Unit.Pixel(160);
            tbValue.ID = "tbValue";
            tbValue.Visible = false;

            dtPicker = new DateTimeControl();
            dtPicker.Visible = false;
            dtPicker.ID = "dtPicker";
           
            uPicker = new PeopleEditor();
            uPicker.MultiSelect = false;
            uPicker.ID = "uPicker";
            uPicker.Visible = false;
            uPicker.Width = Unit.Pixel(220);
            

            cbAndOr = new DropDownList();
            cbAndOr.ID = "cbAndOr";
            cbAndOr.Visible = false;
            // Items added as plain strings have value equal to text, so SelectedValue yields the
            // word GetCondition puts at the start of the display text.
            cbAndOr.Items.Add("And");
            cbAndOr.Items.Add("Or");
		}
    #endregion

    #region Events
        /// <summary>
        /// For date and user fields, choosing the picker entry reveals the matching picker;
        /// choosing a token hides it.
        /// </summary>
        private void cbValue_SelectedIndexChanged(object sender, EventArgs e)
        {
            FillSubValues();
        }

    #endregion

    #region Public functions
        /// <summary>
        /// Example: field item shown as Title with value "Title;Text", condition Contains, text
        /// a&lt;b, and the And/Or box visible on And, gives: And Title Contains
        /// a&lt;b|&lt;Contains&gt;&lt;FieldRef Name="Title"/&gt;&lt;Value
        /// Type="Text"&gt;a&amp;lt;b&lt;/Value&gt;&lt;/Contains&gt;. The And/Or word goes only into
        /// the display part.
        /// </summary>
        public string GetCondition()
        {string retVal;
            string retValQuery;
            retVal = "";
            retValQuery = "";
            ErrorInfo = "";
            if (cbAndOr.Visible) retVal = cbAndOr.SelectedValue + " ";

            
            // Index 0 is the placeholder, and -1 means an empty list; both count as no field.
            if (cbFields.SelectedIndex <= 0)
            {
                ErrorInfo = "Field is not selected";
                return "";
            }

            // The part before the first ';' becomes the FieldRef name, while the item's text goes
            // into the readable part.
            retValQuery = "<FieldRef Name=\"" + cbFields.SelectedValue.Split(';')[0] + "\"/>";
            retVal = retVal + cbFields.SelectedItem.Text + " ";

            if (cbCondition.SelectedIndex <= 0)
            {
                ErrorInfo = "Condition is not selected";
                return "";
            }

            string queryTagOpen;
            string queryTagClose;
            // The condition's value is the CAML element name, so Eq wraps the fragment in
            // <Eq>...</Eq>.
            queryTagOpen = "<" + cbCondition.SelectedValue + ">";
            queryTagClose = "</" + cbCondition.SelectedValue + ">";

            retVal = retVal + cbCondition.SelectedItem.Text + " ";

            // Null tests carry no Value element, so they return before the type is read or any
            // value input is checked.
            if (cbCondition.SelectedValue == "IsNull" || cbCondition.SelectedValue == "IsNotNull")
                return retVal + "|" + queryTagOpen + retValQuery + queryTagClose;

            string valueFieldtype;

            valueFieldtype = cbFields.SelectedValue.Split(';')[1].ToLower();

            // Index 1 is the [TODAY] token and index 2 reads the picker; the placeholder (0) or an
            // empty list (-1) falls to default and reports no value.
            if (valueFieldtype == "datetime" || valueFieldtype == "dateonly")
            {
                switch (cbValue.SelectedIndex)
                {
                    case 1: retVal = retVal + cbValue.SelectedValue;
                        retValQuery = retValQuery + "<Value Type=\"DateTime\">[TODAY]</Value>";
                        break;
                    case 2:
                        if (dtPicker.IsDateEmpty)
                        {
                            ErrorInfo = "Value is not selected";
                            return "";
                        }
                        else
                        {
                            if (valueFieldtype == "datetime")
                            {
                                // Each part is zero-padded to two digits, so month 3, day 5, hour
                                // 9 and minute 7 become 03, 05, 09 and 07. Seconds are fixed at
                                // 00, and a literal Z is appended to the picked time as it stands.
                                retVal = retVal + dtPicker.SelectedDate.ToString();
                                string year, month, day, hour, minutes;
                                year = dtPicker.SelectedDate.Year.ToString();
                                month = dtPicker.SelectedDate.Month.ToString();
                                if (month.Length < 2) month = "0" + month;
                                day = dtPicker.SelectedDate.Day.ToString();
                                if (day.Length < 2) day = "0" + day;
                                hour = dtPicker.SelectedDate.Hour.ToString();
                                if (hour.Length < 2) hour = "0" + hour;
                                minutes = dtPicker.SelectedDate.Minute.ToString();
                                if (minutes.Length < 2) minutes = "0" + minutes;
                                string fieldValue = year + "-" + month + "-" + day + "T" + hour + ":" + minutes + ":00Z";
                                retValQuery = retValQuery + "<Value Type=\"DateTime\">" + fieldValue + "</Value>";
                            }
                            else
                            {
                                retVal = retVal + dtPicker.SelectedDate.ToShortDateString();
                                string year, month, day, hour, minutes;
                                year = dtPicker.SelectedDate.Year.ToString();
                                month = dtPicker.SelectedDate.Month.ToString();
                                if (month.Length < 2) month = "0" + month;
                                day = dtPicker.SelectedDate.Day.ToString();
                                if (day.Length < 2) day = "0" + day;
                                // Date-only values carry a fixed 12:00 time, so the comparison
                                // value always has the same time part.
                                hour = "12";
                                minutes = "00";
                                string fieldValue = year + "-" + month + "-" + day + "T" + hour + ":" + minutes + ":00Z";
                                retValQuery = retValQuery + "<Value Type=\"DateTime\">" + fieldValue + "</Value>";
                            }
                        }
                        
                        break;
                    default:
                        ErrorInfo = "Value is not selected";
                        return "";
                }
            }
            else if (valueFieldtype == "user")
            {
                switch (cbValue.SelectedIndex)
                {
                    case 1: 
                        retVal = retVal + cbValue.SelectedValue;
                        // [ME] is written as the value, letting the query resolve it instead of
                        // naming a fixed account.
                        retValQuery = retValQuery + "<Value Type=\"User\">[ME]</Value>"; 
                        break;
                    case 2:
                        // An empty account string means nothing was resolved in the picker.
                        // MultiSelect is off, so at most one account is expected.
                        if (uPicker.CommaSeparatedAccounts == "")
                        {
                            ErrorInfo = "Value is not selected";
                            return "";
                        }
                        retVal = retVal + uPicker.CommaSeparatedAccounts;
                        retValQuery = retValQuery + "<Value Type=\"User\">" + SecurityElement.Escape(uPicker.CommaSeparatedAccounts) + "</Value>";
                        break;
                    default:
                        ErrorInfo = "Value is not selected";
                        return "";
                }
            }
            else if (valueFieldtype == "lookup")
            {
                // Only -1 is rejected because choice and lookup lists have no placeholder entry,
                // so the first real item counts as a valid pick.
                if (cbValue.SelectedIndex < 0)
                {
                    ErrorInfo = "Value is not selected";
                    return "";
                }
                retVal = retVal + cbValue.SelectedItem.Text;
                // Lookups are matched by the target item's display text, not by its ID.
                retValQuery = retValQuery + "<Value Type=\"Lookup\">" + SecurityElement.Escape(cbValue.SelectedItem.Text) + "</Value>";
            }
            else if (valueFieldtype == "lookupmulti")
            {
                if (cbValue.SelectedIndex < 0)
                {
                    ErrorInfo = "Value is not selected";
                    return "";
                }
                retVal = retVal + cbValue.SelectedItem.Text;
                retValQuery = retValQuery + "<Value Type=\"LookupMulti\">" + SecurityElement.Escape(cbValue.SelectedItem.Text) + "</Value>";
            }
            else if (valueFieldtype == "choice")
            {
                if (cbValue.SelectedIndex < 0)
                {
                    ErrorInfo = "Value is not selected";
                    return "";
                }
                retVal = retVal + cbValue.SelectedItem.Text;
                retValQuery = retValQuery + "<Value Type=\"Choice\">" + SecurityElement.Escape(cbValue.SelectedItem.Text) + "</Value>";
            }
            else if (valueFieldtype == "multichoice")
            {
                if (cbValue.SelectedIndex < 0)
                {
                    ErrorInfo = "Value is not selected";
                    return "";
                }
                retVal = retVal + cbValue.SelectedItem.Text;
                retValQuery = retValQuery + "<Value Type=\"MultiChoice\">" + SecurityElement.Escape(cbValue.SelectedItem.Text) + "</Value>";
            }
            else if (valueFieldtype == "number")
            {
                // Number and currency only have to be non-blank; the text is not parsed here and
                // goes into the query trimmed and escaped.
                if (tbValue.Text.Trim() == "")
                {
                    ErrorInfo = "Value is not selected";
                    return "";
                }
                retVal = retVal + tbValue.Text.Trim();
                retValQuery = retValQuery + "<Value Type=\"Number\">" + SecurityElement.Escape(tbValue.Text.Trim()) + "</Value>";
            }
            else if (valueFieldtype == "currency")
            {
                if (tbValue.Text.Trim() == "")
                {
                    ErrorInfo = "Value is not selected";
                    return "";
                }
                retVal = retVal + tbValue.Text.Trim();
                retValQuery = retValQuery + "<Value Type=\"Currency\">" + SecurityElement.Escape(tbValue.Text.Trim()) + "</Value>";
            }
            else if (valueFieldtype == "boolean")
            {
                // FillValues adds No at index 0 and Yes at index 1, so SelectedIndex itself
                // becomes the CAML boolean 0 or 1.
                retVal = retVal + cbValue.SelectedItem.Text.Trim();
		        retValQuery = retValQuery + "<Value Type=\"Boolean\">" + cbValue.SelectedIndex + "</Value>";
            }
            else //Text, Note
            {
                // Any other type, including text and note, uses the free text box untrimmed; empty
                // text passes and yields an empty Value element.
                retVal = retVal + tbValue.Text;
                retValQuery = retValQuery + "<Value Type=\"Text\">" + SecurityElement.Escape(tbValue.Text) + "</Value>";
            }

            return retVal + "|" + queryTagOpen + retValQuery + queryTagClose;
           
        }
        /// <summary>
        /// Leaves cbFields empty, so GetCondition reports no field until it is filled again. The
        /// And/Or visibility is requested again from the host.
        /// </summary>
        public void Reset()
        {
            cbFields.Items.Clear();

            cbCondition.Items.Clear();

            cbValue.Items.Clear();
            cbValue.Visible = false;

            tbValue.Visible = false;
            dtPicker.Visible = false;
            uPicker.Visible = false;
            cbAndOr.Visible = GetAndOrVisible();
        }
    #endregion

    #region Private functions

        /// <summary>
        /// Compares against the exact entry texts FillValues adds; for any type other than
        /// datetime, dateonly and user, nothing changes.
        /// </summary>
        private void FillSubValues()
        {
            switch (cbFields.SelectedValue.Split(';')[1].ToLower())
            {
                case "datetime":
                    if (cbValue.SelectedValue == "Select Date Time")
                    {
                        dtPicker.Visible = true;
                        // The DateOnly flag on the shared picker is switched per field type, so
                        // the same control serves both date kinds.
                        dtPicker.DateOnly = false;
                    }
                    else dtPicker.Visible = false;

                    break;
                case "dateonly":
                    if (cbValue.SelectedValue == "Select Date")
                    {
                        dtPicker.Visible = true;
                        dtPicker.DateOnly = true;
                    }
                    else dtPicker.Visible = false;
                    break;
                case "user":
                    if (cbValue.SelectedValue == "Select User") uPicker.Visible = true;
                    else uPicker.Visible = false;
                    break;
            }
        }

        /// <summary>
        /// Creates a new SPSite inside the elevated delegate so it runs under the elevated
        /// identity. The field is found by display name, and the cast throws if that field is not a
        /// choice field.
        /// </summary>
        private void FillChoice(string sFieldDisplayName)
        {
            cbValue.Items.Clear();
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(this.SiteURL))
                using (SPWeb web = site.OpenWeb(WebID))
                {

                    SPList list = web.Lists[ListID];
                    SPFieldChoice choicefield = (SPFieldChoice)list.Fields[sFieldDisplayName];
                    for (int i = 0; i < choicefield.Choices.Count; i++)
                        cbValue.Items.Add(choicefield.Choices[i]);
                }
            });
        }

        /// <summary>
        /// Same as FillChoice, but for multi-choice fields; the cast throws if the named field is
        /// of another type.
        /// </summary>
        private void FillMultiChoice(string sFieldDisplayName)
        {
            cbValue.Items.Clear();
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(this.SiteURL))
                {
                    using (SPWeb web = site.OpenWeb(WebID))
                    {

                        SPList list = web.Lists[ListID];
                        SPFieldMultiChoice multichoicefield = (SPFieldMultiChoice)list.Fields[sFieldDisplayName];
                        for (int i = 0; i < multichoicefield.Choices.Count; i++)
                            cbValue.Items.Add(multichoicefield.Choices[i]);
                    }
                }
            });
        }

        /// <summary>
        /// Fills cbValue from the lookup's target list, keeping only items that pass the
        /// QueryBuilder.UserCan check for the login read before the elevated block.
        /// </summary>
        private void FillLookup(string sFieldDisplayName)
        {
            cbValue.Items.Clear();
            string sLogin = QueryBuilder.CurrentLogin();
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // The target list's IDs are read in the source web first. The target web is then
                // opened from the same SPSite once the source web has been disposed.
                Guid lookupListID, lookupWebID;
                string lookupFieldName;
                using (SPSite site = new SPSite(this.SiteURL))
                {
                    using (SPWeb web = site.OpenWeb(WebID))
                    {
                        SPList list = web.Lists[ListID];
                        SPFieldLookup lookupField = (SPFieldLookup)list.Fields[sFieldDisplayName];
                        lookupWebID = lookupField.LookupWebId;
                        // LookupList holds the target list's ID as a string, so it is parsed into
                        // a Guid here.
                        lookupListID = new Guid(lookupField.LookupList);
                        lookupFieldName = lookupField.LookupField;
                    }
                    using (SPWeb lookupWeb = site.OpenWeb(lookupWebID))
                    {
                        SPList lookupList = lookupWeb.Lists[lookupListID];
                        // Every item of the target list that the current user may view becomes an
                        // option, shown by its text in the lookup's display column.
                        foreach (SPListItem listItem in lookupList.Items)
                            if (QueryBuilder.UserCan(listItem, sLogin, SPBasePermissions.ViewListItems))
                                cbValue.Items.Add(Convert.ToString(listItem[lookupFieldName]));
                    }
                }
            });
        }

        /// <summary>
        /// Every value input is hidden first, so a placeholder or a null test leaves no value input
        /// showing.
        /// </summary>
        private void FillValues()
        {
            cbValue.Visible = false;
            dtPicker.Visible = false;
            tbValue.Visible = false;
            uPicker.Visible = false;
            if (cbCondition.SelectedIndex <= 0)
            {
                return;
            }
            if (cbCondition.SelectedValue == "IsNull" || cbCondition.SelectedValue == "IsNotNull") return;

            switch (cbFields.SelectedValue.Split(';')[1].ToLower())
            {
                case "datetime":
                    // Entry order matters: GetCondition switches on indexes 1 and 2, and
                    // FillSubValues compares the third entry's exact text.
                    cbValue.Items.Clear();
                    cbValue.Items.Add(" -- Select -- ");
                    cbValue.Items.Add("[TODAY]");
                    cbValue.Items.Add("Select Date Time");
                    cbValue.Visible = true;
                    tbValue.Visible = false;
                    uPicker.Visible = false;
                    dtPicker.Visible = false;
                    break;
                case "dateonly":
                    cbValue.Items.Clear();
                    cbValue.Items.Add(" -- Select -- ");
                    cbValue.Items.Add("[TODAY]");
                    cbValue.Items.Add("Select Date");
                    cbValue.Visible = true;
                    tbValue.Visible = false;
                    uPicker.Visible = false;
                    dtPicker.Visible = false;
                    break;
                // Choice and lookup lists get no placeholder, so the first option is preselected
                // once they are filled.
                case "choice":
                    cbValue.Visible = true;
                    tbValue.Visible = false;
                    dtPicker.Visible = false;
                    uPicker.Visible = false;
                    FillChoice(cbFields.SelectedItem.Text);
                    break;
                case "multichoice":
                    cbValue.Visible = true;
                    tbValue.Visible = false;
                    dtPicker.Visible = false;
                    uPicker.Visible = false;
                    FillMultiChoice(cbFields.SelectedItem.Text);
                    break;
                case "lookup":
                    cbValue.Visible = true;
                    tbValue.Visible = false;
                    dtPicker.Visible = false;
                    uPicker.Visible = false;
                    FillLookup(cbFields.SelectedItem.Text);
                    break;
                case "lookupmulti":
                    cbValue.Visible = true;
                    tbValue.Visible = false;
                    dtPicker.Visible = false;
                    uPicker.Visible = false;
                    // Multi-value lookups share FillLookup; only GetCondition's Value type
                    // differs.
                    FillLookup(cbFields.SelectedItem.Text);
                    break;
                case "user":
                    cbValue.Items.Clear();
                    cbValue.Items.Add(" -- Select -- ");
                    cbValue.Items.Add("[ME]");
                    cbValue.Items.Add("Select User");
                    cbValue.Visible = true;
                    tbValue.Visible = false;
                    dtPicker.Visible = false;
                    uPicker.Visible = false;
                    break;
                case "boolean":
                    cbValue.Visible = true;
                    tbValue.Visible = false;
                    dtPicker.Visible = false;
                    uPicker.Visible = false;
                    cbValue.Items.Clear();
                    cbValue.Items.Add("No");
                    cbValue.Items.Add("Yes");
                    break;
                // Types with no case here, such as text, note, number and currency, are typed into
                // the text box.
                default:
                    cbValue.Visible = false;
                    dtPicker.Visible = false;
                    tbValue.Visible = true;
                    uPicker.Visible = false;
                    break;
            }
        }

        private void cbCondition_SelectedIndexChanged(object sender, EventArgs e)
        {
            FillValues();
        }

        private void cbFields_SelectedIndexChanged(object sender, EventArgs e)
        {
            FillCondition();
        }
        /// <summary>
        /// Rebuilds the comparisons for the field type. Equal, Not equal, Is null and Is not null
        /// are added for every field. Order comparisons are added only for datetime, dateonly,
        /// number and currency, and BeginsWith and Contains only for text and note. Each item's
        /// value is the CAML element GetCondition emits.
        /// </summary>
        private void FillCondition()
        {
            cbValue.Visible = false;
            tbValue.Visible = false;
            dtPicker.Visible = false;
            uPicker.Visible = false;
            cbCondition.Items.Clear();
            // Clearing before this return leaves an empty condition list when the placeholder
            // field is picked, so GetCondition then fails at the field check.
            if (cbFields.SelectedIndex <= 0) return;
            
            // The placeholder keeps index 0, which GetCondition and FillValues treat as no
            // condition.
            cbCondition.Items.Add("-- Select Condition --");
            string sFieldType = cbFields.SelectedValue.Split(';')[1].ToLower();
            
            ListItem li = new ListItem("Equal", "Eq");
            cbCondition.Items.Add(li); 
            li = new ListItem("Not equal", "Neq");
            cbCondition.Items.Add(li); 

            if (sFieldType == "datetime" || sFieldType == "number" || sFieldType == "currency" || sFieldType == "dateonly")
            {
                li = new ListItem("Greater than", "Gt");
                cbCondition.Items.Add(li); 
                li = new ListItem("Greater than or equal", "Geq");
                cbCondition.Items.Add(li); 
                li = new ListItem("Lower than", "Lt");
                cbCondition.Items.Add(li); 
                li = new ListItem("Lower than or equal", "Leq");
                cbCondition.Items.Add(li); 
            }
            else if (sFieldType == "text" || sFieldType == "note")
            {
                li = new ListItem("Begins with", "BeginsWith");
                cbCondition.Items.Add(li); 
                li = new ListItem("Contains", "Contains");
                cbCondition.Items.Add(li); 
            }
            li = new ListItem("Is null", "IsNull");
            cbCondition.Items.Add(li); 
            li = new ListItem("Is not null", "IsNotNull");
            cbCondition.Items.Add(li);
        }
        /// <summary>
        /// The first row holds headers, and the Value header spans four cells to cover the four
        /// value inputs, of which FillValues shows at most one.
        /// </summary>
        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            Controls.Add(tblCondition);

            TableRow tr = new TableRow();
            tblCondition.Rows.Add(tr);
            TableCell tc = new TableCell();
            tc.Text = "&nbsp;";
            tr.Cells.Add(tc);
            tc = new TableCell();
            tc.Text = "Field";
            tr.Cells.Add(tc);
            tc = new TableCell();
            tc.Text = "Condition";
            tr.Cells.Add(tc);
            tc = new TableCell();
            tc.ColumnSpan = 4;
            tc.Text = "Value";
            tr.Cells.Add(tc);


            tr = new TableRow();
            tblCondition.Rows.Add(tr);
            tc = new TableCell();
            tr.Cells.Add(tc);
            tc.Controls.Add(cbAndOr);
            // Visibility is requested from the host while the row is being built.
            cbAndOr.Visible = GetAndOrVisible();
            tc = new TableCell();
            tr.Cells.Add(tc);
            tc.Controls.Add(cbFields);
            tc = new TableCell();
            tr.Cells.Add(tc);
            tc.Controls.Add(cbCondition);
            tc = new TableCell();
            tr.Cells.Add(tc);
            tc.Controls.Add(cbValue);
            tc = new TableCell();
            tr.Cells.Add(tc);
            tc.Controls.Add(tbValue);
            tc = new TableCell();
            tr.Cells.Add(tc);
            tc.Controls.Add(dtPicker);
            tc = new TableCell();
            tr.Cells.Add(tc);
            tc.Controls.Add(uPicker);
        }
        /// <summary>
        /// Lets the host refresh the And/Or box without rebuilding the row.
        /// </summary>
        public void SetAndOrVisible()
        {
            cbAndOr.Visible = GetAndOrVisible();
        }
        /// <summary>
        /// The box appears only when a handler exists and reports that this is not the first row;
        /// with no handler the method returns false.
        /// </summary>
        private bool GetAndOrVisible()
        {
            if (OnQueryState != null)
            {
                QueryState args = new QueryState();
                OnQueryState(this, args);
                return (!args.FirstQueryRow);
            }
            return false;
        }
	#endregion
    }
}
