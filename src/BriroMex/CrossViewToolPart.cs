/*
 * Edits the settings of the BriroMex part that is selected in the SharePoint tool pane. The
 * constructor creates every control and wires browser handlers with the site collection's
 * server-relative path. Init fills the dropdown items, reading content types from the root web of
 * the configured or current site. CreateChildControls builds the table and selects each control's
 * value from the part, PreRender adds the client script, and ApplyChanges writes the values back.
 * Several settings change form on the way: group-by modes, sort direction, search scope as an
 * index, and strings carried URL-encoded in hidden inputs.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using System.Collections;
using System.Linq;
using System.Drawing;



using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

namespace Lorlevo.SPS2010.WebParts.BriroMex
{
    /// <summary>
    /// Tool pane editor for the BriroMex web part. It reads the selected part's properties into
    /// controls in CreateChildControls and writes them back in ApplyChanges. The two methods must
    /// agree on each value's encoding.
    /// </summary>
    public class CrossViewToolPart : ToolPart
    {
        
        /// <summary>
        /// Server-relative base path of the part's resource folder; PreRender appends BriroMex.js
        /// to it to build the script URL.
        /// </summary>
        private const string _resPath = "/_wpresources/BriroMex/1.0.0.0__b53260305f33423e/";
        
        /// <summary>
        /// Single table that holds every editor row; CreateChildControls adds it to Controls and
        /// appends all heading and body rows to it.
        /// </summary>
        protected System.Web.UI.WebControls.Table mainTable;
       
        /// <summary>
        /// Its three items follow the stored search scope order. ApplyChanges casts SelectedIndex
        /// to wsrSearchScope and CreateChildControls casts the stored value back to an index, so
        /// the item order must follow the enum's numeric values.
        /// </summary>
        protected System.Web.UI.WebControls.DropDownList cbSiteCollection;
        protected System.Web.UI.WebControls.CheckBox cbFilterByAudience;
        /// <summary>
        /// Init fills this with 'All Content Types', whose value is empty, followed by the visible
        /// content types; each other item's value is a content type id string.
        /// </summary>
        protected System.Web.UI.WebControls.DropDownList cbContentTypes;
        /// <summary>
        /// Item values '0' for lists and '1' for document libraries are stored as they are in
        /// ListTypeName and selected from it again.
        /// </summary>
        protected System.Web.UI.WebControls.DropDownList cbListTypes;
        /// <summary>
        /// Item values 'Asc' and 'Desc' match the wsSortDirection names, so the stored enum's
        /// ToString selects the right item.
        /// </summary>
        protected System.Web.UI.WebControls.DropDownList cbSortDir;
        /// <summary>
        /// Index 0 is No and index 1 is Yes; the selected index maps to PictureDescrLink as false
        /// and true in both directions.
        /// </summary>
        protected System.Web.UI.WebControls.DropDownList cbPictureAsLink;
        /// <summary>
        /// Both limit boxes hold free text that ApplyChanges parses with int.Parse; text that does
        /// not parse leaves the part's value unchanged.
        /// </summary>
        protected System.Web.UI.WebControls.TextBox tbRowsLimit;
        protected System.Web.UI.WebControls.TextBox tbPageRowsLimit;
        /// <summary>
        /// Shown disabled and grayed, yet ApplyChanges still writes its text back to
        /// SiteCollections.
        /// </summary>
        protected System.Web.UI.WebControls.TextBox tbSite;
        protected System.Web.UI.WebControls.TextBox tbList;
        /// <summary>
        /// Multi-line CAML text copied to SearchQuery unchanged, with no URL encoding, unlike the
        /// hidden inputs.
        /// </summary>
        protected System.Web.UI.WebControls.TextBox tbQuery;
        /// <summary>
        /// The hidden field carries the display field list as a '|' separated string that the
        /// client script fills in, URL-encoded; the part's setter decodes it.
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlInputHidden tbFields;
        protected System.Web.UI.HtmlControls.HtmlInputHidden tbHelperQuery;
        /// <summary>
        /// No server click handler is attached to either button; their work runs in the browser
        /// through the onclick handlers set in the constructor.
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlInputButton btnSelectFields;
        protected System.Web.UI.HtmlControls.HtmlInputButton btnBuildQuery;

        protected System.Web.UI.WebControls.TextBox tbSortByField;
        protected System.Web.UI.WebControls.TextBox tbGroupByField;
        protected System.Web.UI.WebControls.TextBox tbGroupByDispName;
        /// <summary>
        /// Item texts double as values. 'Web &amp; List' maps to the stored 'WebList', and 'Field'
        /// means the group-by field box holds the field name.
        /// </summary>
        protected System.Web.UI.WebControls.DropDownList cbGroupBy;
       
        /// <summary>
        /// Builds all controls and their fixed items up front, so Init and CreateChildControls only
        /// fill and select them. It reads SPContext.Current, so it needs a SharePoint request
        /// context.
        /// </summary>
        public CrossViewToolPart()
        {
            this.Title = "Cross View Settings";
            this.ChromeState = PartChromeState.Normal;

            
            this.mainTable = new System.Web.UI.WebControls.Table();
            this.mainTable.Width = Unit.Percentage(100.0);
            
            this.cbSiteCollection = new System.Web.UI.WebControls.DropDownList();
            this.cbSiteCollection.Items.Add("Current Site");
            this.cbSiteCollection.Items.Add("Current Site and Sub Sites");
            this.cbSiteCollection.Items.Add("Entire Site Collection");
            
            this.cbSiteCollection.ToolTip = "Select search scope";
            this.cbSiteCollection.Width = Unit.Pixel(250);
            
            this.cbFilterByAudience = new System.Web.UI.WebControls.CheckBox();
            this.cbFilterByAudience.ToolTip = "Filter By Audience";
            
             this.tbSortByField = new System.Web.UI.WebControls.TextBox();
            this.tbSortByField.ToolTip = "Sort content by this field";
            this.tbSortByField.Width = Unit.Pixel(250);

            this.tbGroupByField = new System.Web.UI.WebControls.TextBox();
            // Fixed IDs, also set on the query box, hidden inputs, limit boxes and buttons, give
            // these controls stable ids within the tool part.
            this.tbGroupByField.ID = "tbGroupByField";
            this.tbGroupByField.ToolTip = "Group content by this field";
            this.tbGroupByField.Width = Unit.Pixel(250);

            this.tbGroupByDispName = new System.Web.UI.WebControls.TextBox();
            this.tbGroupByDispName.ToolTip = "Group By Display Name (Web/List Grouping only)";
            this.tbGroupByDispName.Width = Unit.Pixel(250);

            
            this.cbContentTypes = new System.Web.UI.WebControls.DropDownList();
            this.cbContentTypes.ToolTip = "Select content type";
            this.cbContentTypes.Width = Unit.Pixel(250);
            
            this.cbListTypes = new System.Web.UI.WebControls.DropDownList();
            this.cbListTypes.ToolTip = "Select list type";
            this.cbListTypes.Width = Unit.Pixel(250);
            
            this.cbSortDir = new System.Web.UI.WebControls.DropDownList();
            this.cbSortDir.ToolTip = "Select Sorting Direction";
            this.cbSortDir.Width = Unit.Pixel(150);

            this.cbGroupBy = new System.Web.UI.WebControls.DropDownList();
            this.cbGroupBy.ID = "cbGroupBy";
            this.cbGroupBy.Width = Unit.Pixel(150);

            this.cbGroupBy.Items.Add("None");
            this.cbGroupBy.Items.Add("Web");
            this.cbGroupBy.Items.Add("List");
            this.cbGroupBy.Items.Add("Web & List");
            this.cbGroupBy.Items.Add("Field");
            
            this.cbPictureAsLink = new System.Web.UI.WebControls.DropDownList();
            this.cbPictureAsLink.ToolTip = "Use Picture Description as link";
 
            this.tbSite = new System.Web.UI.WebControls.TextBox();
            this.tbSite.ToolTip = "Site Collection URL";
            this.tbSite.Width = Unit.Pixel(250);
        
            this.tbList = new System.Web.UI.WebControls.TextBox();
            this.tbList.ToolTip = "List Name";
            this.tbList.Width = Unit.Pixel(250);

            this.tbQuery = new System.Web.UI.WebControls.TextBox();
            this.tbQuery.ID = "tbQuery";
            this.tbQuery.ToolTip = "CAML Query";
            this.tbQuery.TextMode = TextBoxMode.MultiLine;
            this.tbQuery.Width = Unit.Pixel(250);
            this.tbQuery.Height = Unit.Pixel(150);

            this.tbFields = new System.Web.UI.HtmlControls.HtmlInputHidden();
            this.tbFields.ID = "tbFields";

        
            this.tbHelperQuery = new System.Web.UI.HtmlControls.HtmlInputHidden();
            this.tbHelperQuery.ID = "tbHelperQuery";
            
            this.tbRowsLimit = new System.Web.UI.WebControls.TextBox();
            this.tbRowsLimit.ID = "tbRowsLimit";

            this.tbPageRowsLimit = new System.Web.UI.WebControls.TextBox();
            this.tbPageRowsLimit.ID = "tbPageRowsLimit";

            // Server-relative URL of the current site collection, forced to end in '/':
            // '/sites/team' becomes '/sites/team/', while '/' stays as it is. It is quoted into
            // both button handlers below.
            String rp = SPContext.Current.Site.ServerRelativeUrl;
            if (!rp.EndsWith("/"))
                rp += "/";

            this.btnSelectFields = new System.Web.UI.HtmlControls.HtmlInputButton();
            this.btnSelectFields.ID = "btnSelectFields";
            this.btnSelectFields.Attributes.Add("onclick", "wscv_selectfieldsclick('"+rp+"',this)");
            this.btnSelectFields.Value = "Select Fields";

            this.btnBuildQuery = new System.Web.UI.HtmlControls.HtmlInputButton();
            this.btnBuildQuery.ID = "btnBuildQuery";
            this.btnBuildQuery.Attributes.Add("onclick", "wscv_buildqueryclick('"+rp+"',this)");
            this.btnBuildQuery.Value = "Buid Query";

            // Init adds the dropdown items before CreateChildControls selects among them, and
            // PreRender adds the script that the browser handlers call.
            this.Init += new EventHandler(this.CrossViewToolPart_Init);
            this.PreRender += new EventHandler(this.CrossViewToolPart_PreRender);
        }

        /// <summary>
        /// Reports a failure inline by appending a red label to the tool part's own controls
        /// instead of throwing.
        /// </summary>
        private void ShowError(string errMessage)
        {
            Label lbl = new Label();
            lbl.ForeColor =  Color.Red;
            lbl.Text = errMessage;
            this.Controls.Add(lbl);
        }

        private void cbSimpleMode_CheckedChanged(object sender, EventArgs e)
        {
         }

        /// <summary>
        /// Adds BriroMex.js under the key CrossViewJS and this type; registering an include again
        /// with the same type and key still adds it to the page once.
        /// </summary>
        private void CrossViewToolPart_PreRender(object sender, EventArgs e)
        {
            if (!this.Page.ClientScript.IsClientScriptBlockRegistered("CrossViewJS"))
            {
                this.Page.ClientScript.RegisterClientScriptInclude(GetType(), "CrossViewJS", _resPath+"BriroMex.js");
            }
            
        }

        /// <summary>
        /// Fills the dropdown items during Init, so CreateChildControls can set SelectedValue on
        /// lists that already hold their items; selecting a value that is absent from the items
        /// fails.
        /// </summary>
        private void CrossViewToolPart_Init(object sender, EventArgs e)
        {
            // The cast assumes the pane's selected web part is a BriroMex and throws for any other
            // part.
            BriroMex wp = (BriroMex)base.ParentToolPane.SelectedWebPart;
            
            string siteColl = "";
            // A blank or whitespace-only SiteCollections falls back to the current web's URL, and
            // SPSite then opens the collection that contains that URL.
            if (wp.SiteCollections.Trim()=="")
                siteColl = SPContext.Current.Web.Url;
            else
                siteColl = wp.SiteCollections;

        
            try
            {
                using (SPSite site = new SPSite(siteColl))
                {
                    using (SPWeb web = site.RootWeb)
                    {
                        // SortedList keeps the dropdown items ordered by display key, and its Add
                        // throws on a duplicate key.
                        SortedList keyValues = new SortedList(); 
                        SPContentTypeCollection ctypesColl = web.ContentTypes;
                        foreach(SPContentType ctype in ctypesColl)
                        {
                            // The per-type try means a failure on one content type, including a
                            // duplicate key, skips only that type and keeps the rest.
                            try
                            {
                                if (!ctype.Hidden)
                                {
                                    string key = ctype.Name;
                                    // Names over 29 characters become their first 27 characters
                                    // plus '...', 30 in all; a 35-character name shows 27
                                    // characters and the dots. Two long names sharing their first
                                    // 27 characters collide, and the second is dropped.
                                    if (key.Length > 29)
                                        key = key.Substring(0, 27) + "...";
                                    keyValues.Add(key, ctype.Id.ToString());
                                }
                            }
                            catch
                            {

                            }

                        }
                        // This first item has an empty value and stands for all content types, so
                        // an empty ContentTypeId selects it.
                        ListItem lx = new ListItem("All Content Types", "");
                        this.cbContentTypes.Items.Add(lx);

                        for(int i=0; i< keyValues.Count; i++)
                        {
                            string key = keyValues.GetKey(i).ToString();
                            ListItem li = new ListItem(key, keyValues[key].ToString());
                            this.cbContentTypes.Items.Add(li);

                        }
                         
                        

                    }
                }
            }
            catch(Exception ex)
            {
                // A failure opening the site or reading its content types becomes a red message.
                // Execution continues, so the other dropdowns are still filled, though the content
                // type list may hold only some of its items.
                this.ShowError(ex.Message);
            }

            ListItem li1 = new ListItem("Lists", "0");
            this.cbListTypes.Items.Add(li1);

            li1 = new ListItem("Document Libraries", "1");
            this.cbListTypes.Items.Add(li1);

            this.cbSortDir.Items.Add(new ListItem("Ascending", "Asc"));
            this.cbSortDir.Items.Add(new ListItem("Descending", "Desc"));

            this.cbPictureAsLink.Items.Add("No");
            this.cbPictureAsLink.Items.Add("Yes");
            
        

        }

        /// <summary>
        /// Lays out each setting as a heading row followed by a body row, with cells spanning two
        /// columns except in the button rows, and loads every control from the part's current
        /// values.
        /// </summary>
        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            BriroMex wp = (BriroMex)base.ParentToolPane.SelectedWebPart;

            this.Controls.Add(this.mainTable);
            TableRow tr = new TableRow(); this.mainTable.Rows.Add(tr);
            TableCell tc = new TableCell(); tc.ColumnSpan = 2; tr.Cells.Add(tc);

            tc.CssClass = "UserSectionHead";
            tc.Text = "Site Collection (Professional version only)";

            tr = new TableRow(); this.mainTable.Rows.Add(tr);
            tc = new TableCell(); tc.ColumnSpan = 2; tr.Cells.Add(tc);
            tc.CssClass = "UserSectionBody";
            this.tbSite.Text = wp.SiteCollections;
            tc.Controls.Add(this.tbSite);
            this.tbSite.Enabled = false;
            this.tbSite.BackColor = System.Drawing.Color.LightGray;
            
            tr = new TableRow(); this.mainTable.Rows.Add(tr);
            tc = new TableCell(); tc.ColumnSpan = 2; tr.Cells.Add(tc);

            tc.CssClass = "UserSectionHead";
            tc.Text = "List Name";

            tr = new TableRow(); this.mainTable.Rows.Add(tr);
            tc = new TableCell(); tc.ColumnSpan = 2; tr.Cells.Add(tc);
            tc.CssClass = "UserSectionBody";
            this.tbList.Text = wp.ListName;
            tc.Controls.Add(this.tbList);

            tr = new TableRow(); this.mainTable.Rows.Add(tr);
            tc = new TableCell(); tc.ColumnSpan = 2; tr.Cells.Add(tc);

            tc.CssClass = "UserSectionHead";
            tc.Text = "Sort By Field";

            tr = new TableRow(); this.mainTable.Rows.Add(tr);
            tc = new TableCell(); tc.ColumnSpan = 2; tr.Cells.Add(tc);
            tc.CssClass = "UserSectionBody";
            this.tbSortByField.Text = wp.SortBy;
            tc.Controls.Add(this.tbSortByField);

            tr = new TableRow(); this.mainTable.Rows.Add(tr);
            tc = new TableCell(); tc.ColumnSpan = 2; tr.Cells.Add(tc);
            tc.CssClass = "UserSectionHead";
            tc.Text = "Sort Order";

            tr = new TableRow(); this.mainTable.Rows.Add(tr);
            tc = new TableCell(); tc.ColumnSpan = 2; tr.Cells.Add(tc);
            tc.CssClass = "UserSectionBody";
            this.cbSortDir.SelectedValue = wp.SortDir.ToString();
            tc.Controls.Add(this.cbSortDir);

            tr = new TableRow(); this.mainTable.Rows.Add(tr);
            tc = new TableCell(); tc.ColumnSpan = 2; tr.Cells.Add(tc);
            tc.CssClass = "UserSectionHead";
            tc.Text = "Group By";

            tr = new TableRow(); this.mainTable.Rows.Add(tr);
            tc = new TableCell(); tc.ColumnSpan = 2; tr.Cells.Add(tc);
            tc.CssClass = "UserSectionBody";
            tc.Controls.Add(this.cbGroupBy);


            // Change handler for the group mode in the browser; on the server the field box's
            // enabled state is set only in the switch below.
            cbGroupBy.Attributes.Add("onchange", "wscv_groupchange(this)");

            tr = new TableRow(); this.mainTable.Rows.Add(tr);
            tc = new TableCell(); tc.ColumnSpan = 2; tr.Cells.Add(tc);
            tc.CssClass = "UserSectionHead";
            tc.Text = "Group By Field";

            tr = new TableRow(); this.mainTable.Rows.Add(tr);
            tc = new TableCell(); tc.ColumnSpan = 2; tr.Cells.Add(tc);
            tc.CssClass = "UserSectionBody";
            tc.Controls.Add(this.tbGroupByField);

            // GroupBy stores "" (None), "Web", "List" and "WebList", or else a field name.
            switch (wp.GroupBy)
            {
                case "":
                    this.cbGroupBy.SelectedValue = "None";
                    this.tbGroupByField.Text = "";
                    this.tbGroupByField.Enabled=false;
                    break;
                case "Web":
                    this.cbGroupBy.SelectedValue = "Web";
                    this.tbGroupByField.Text = "";
                    this.tbGroupByField.Enabled = false;
                    break;
                case "List":
                    this.cbGroupBy.SelectedValue = "List";
                    this.tbGroupByField.Text = "";
                    this.tbGroupByField.Enabled = false;
                    break;
                case "WebList":
                    this.cbGroupBy.SelectedValue = "Web & List";
                    this.tbGroupByField.Text = "";
                    this.tbGroupByField.Enabled = false;
                    break;
                // Any other stored value is a field name: 'Title' selects Field, puts Title in the
                // box and enables it, which is the only mode where the box is editable.
                default:
                    this.cbGroupBy.SelectedValue = "Field";
                    this.tbGroupByField.Text = wp.GroupBy;
                    this.tbGroupByField.Enabled = true;
                    break;
            }
               


            tr = new TableRow(); this.mainTable.Rows.Add(tr);
            tc = new TableCell(); tc.ColumnSpan = 2; tr.Cells.Add(tc);
            tc.CssClass = "UserSectionHead";
            tc.Text = "Grouping Display Name (for Web/List grouping only)";

            tr = new TableRow(); this.mainTable.Rows.Add(tr);
            tc = new TableCell(); tc.ColumnSpan = 2; tr.Cells.Add(tc);

            this.tbGroupByDispName.Text = wp.GroupByDisplayName;
            tc.Controls.Add(this.tbGroupByDispName);

            tr = new TableRow(); this.mainTable.Rows.Add(tr);
            tc = new TableCell(); tc.ColumnSpan = 2; tr.Cells.Add(tc);
            
            tc.CssClass = "UserSectionHead";
            tc.Text = "Search Scope";

            tr = new TableRow(); this.mainTable.Rows.Add(tr);
            tc = new TableCell(); tc.ColumnSpan = 2; tr.Cells.Add(tc);
            // The stored scope becomes an item index, so value 2 selects 'Entire Site Collection';
            // the value must stay within 0 to 2.
            this.cbSiteCollection.SelectedIndex = (int)wp.SearchScope;
            tc.Controls.Add(this.cbSiteCollection);

            tr = new TableRow(); this.mainTable.Rows.Add(tr);
            tc = new TableCell(); tc.ColumnSpan = 2; tr.Cells.Add(tc);
            
            tc.CssClass = "UserSectionHead";
            tc.Text = "Search In:";

            tr = new TableRow(); this.mainTable.Rows.Add(tr);
            tc = new TableCell(); tc.ColumnSpan = 2; tr.Cells.Add(tc);
            tc.CssClass = "UserSectionBody";
            this.cbListTypes.SelectedValue = wp.ListTypeName;
            tc.Controls.Add(this.cbListTypes);

          
            tr = new TableRow(); this.mainTable.Rows.Add(tr);
            tc = new TableCell(); tc.ColumnSpan = 2; tr.Cells.Add(tc);
            tc.CssClass = "UserSectionHead";
            tc.Text = "Content Type";

            tr = new TableRow(); this.mainTable.Rows.Add(tr);
            tc = new TableCell(); tc.ColumnSpan = 2; tr.Cells.Add(tc);
            tc.CssClass = "UserSectionBody";
            // Needs an item with this id; an empty id selects 'All Content Types'.
            this.cbContentTypes.SelectedValue = wp.ContentTypeId;
            tc.Controls.Add(this.cbContentTypes);

            tr = new TableRow(); this.mainTable.Rows.Add(tr);
            tc = new TableCell(); tc.ColumnSpan = 2; tr.Cells.Add(tc);
            tc.CssClass = "UserSectionHead";
            tc.Text = "Filter By Audience";

            tr = new TableRow(); this.mainTable.Rows.Add(tr);
            tc = new TableCell(); tc.ColumnSpan = 2; tr.Cells.Add(tc);
            tc.CssClass = "UserSectionBody";
            this.cbFilterByAudience.Checked = wp.FilterByAudience;
            tc.Controls.Add(this.cbFilterByAudience);

            
            tr = new TableRow(); this.mainTable.Rows.Add(tr);
            tc = new TableCell(); tr.Cells.Add(tc);

            tc.CssClass = "UserSectionHead";
            tc.ColumnSpan = 2;
            tc.Text = "Search Rows Limit";

            tr = new TableRow(); this.mainTable.Rows.Add(tr);
            tc = new TableCell(); tr.Cells.Add(tc);

            tc.CssClass = "UserSectionBody";
            tc.Controls.Add(this.tbRowsLimit);
            // Shown as its decimal text and parsed back in ApplyChanges.
            this.tbRowsLimit.Text = wp.RowsLimit.ToString();
            
            tr = new TableRow(); this.mainTable.Rows.Add(tr);
            tc = new TableCell(); tr.Cells.Add(tc);
     

            tc.CssClass = "UserSectionHead";
            tc.ColumnSpan = 2;
            tc.Text = "Page Rows Count";

            tr = new TableRow(); this.mainTable.Rows.Add(tr);
            tc = new TableCell(); tr.Cells.Add(tc);

            tc.CssClass = "UserSectionBody";
            tc.Controls.Add(this.tbPageRowsLimit);
            this.tbPageRowsLimit.Text = wp.PageRowsCount.ToString();

            tr = new TableRow(); this.mainTable.Rows.Add(tr);
            tc = new TableCell(); tr.Cells.Add(tc);


            tc.CssClass = "UserSectionHead";
            tc.ColumnSpan = 2;
            tc.Text = "Picture Description as link";

            tr = new TableRow(); this.mainTable.Rows.Add(tr);
            tc = new TableCell(); tr.Cells.Add(tc);

            tc.CssClass = "UserSectionBody";
            tc.Controls.Add(this.cbPictureAsLink);
            if (wp.PictureDescrLink)
                this.cbPictureAsLink.SelectedIndex = 1;
            else
                this.cbPictureAsLink.SelectedIndex = 0;

            tr = new TableRow(); this.mainTable.Rows.Add(tr);
            tc = new TableCell(); tr.Cells.Add(tc);
            tc.CssClass = "UserSectionHead";
            tc.ColumnSpan = 2;
            tc.Text = "CAML Query";

            tr = new TableRow(); this.mainTable.Rows.Add(tr);
            tc = new TableCell(); tr.Cells.Add(tc);
            tc.CssClass = "UserSectionBody";
            tc.Controls.Add(this.tbQuery);
            this.tbQuery.Text = wp.SearchQuery;
            
            tr = new TableRow(); this.mainTable.Rows.Add(tr);
            tc = new TableCell(); tr.Cells.Add(tc);
            tc.CssClass = "UserSectionHead";
            // Button row where the Build Query button and the helper query's hidden input share
            // one heading cell.
            tc.ColumnSpan = 3;

            tc.Controls.Add(this.btnBuildQuery);
            tc.Controls.Add(this.tbHelperQuery);
            // The value is URL-encoded for the hidden field, as the client script encodes it.
            // ApplyChanges hands the posted value to the part's setter, which decodes it.
            this.tbHelperQuery.Value = Uri.EscapeDataString(wp.HelperQuery);
            
          
            tr = new TableRow(); this.mainTable.Rows.Add(tr);
            tc = new TableCell(); tr.Cells.Add(tc);
            tc.CssClass = "UserSectionHead";
            tc.ColumnSpan = 2;
            tc.Text = "Display Fields";

            tr = new TableRow(); this.mainTable.Rows.Add(tr);
            tc = new TableCell(); tr.Cells.Add(tc);
            tc.CssClass = "UserSectionBody";

            // Builds a read-only summary of the chosen field names. Each non-empty '|' entry adds
            // the text before its first ';' plus ';', so 'Title;Text|Created;DateTime|' shows
            // 'Title;Created;'.
            string t_names = "";
            String[] fields = wp.DisplayFields.Split('|');
            foreach (string s in fields)
            {
                // Empty entries come from a trailing '|', or from an empty DisplayFields, which
                // splits into one empty string.
                if (s == "")
                    continue;
                int idx = s.IndexOf(";");
                t_names+=s.Substring(0, idx)+";";
            }

            // Disabled box for display only; nothing reads its text back.
            TextBox fDisp = new TextBox();
            fDisp.Width = Unit.Pixel(250);
            fDisp.Enabled = false;
            fDisp.Text = t_names;
            tc.Controls.Add(fDisp);

            tr = new TableRow(); this.mainTable.Rows.Add(tr);
            tc = new TableCell(); tr.Cells.Add(tc);

            tc.CssClass = "UserSectionHead";
            tc.ColumnSpan = 3;
            tc.Controls.Add(this.btnSelectFields);
            tc.Controls.Add(this.tbFields);
            // EscapeDataString turns the separators into escapes, so 'Title;Text|' becomes
            // 'Title%3BText%7C' and the hidden input carries the string intact.
            this.tbFields.Value = Uri.EscapeDataString(wp.DisplayFields);

  
        }

        /// <summary>
        /// Copies every control back onto the selected part after the base class applies its own
        /// changes, translating values through the inverse of the mappings CreateChildControls used
        /// to display them.
        /// </summary>
        public override void ApplyChanges()
        {
            base.ApplyChanges();

            BriroMex wp = (BriroMex)base.ParentToolPane.SelectedWebPart;
            wp.ContentTypeId = this.cbContentTypes.SelectedValue;
            wp.ListTypeName = this.cbListTypes.SelectedValue;
            wp.FilterByAudience = this.cbFilterByAudience.Checked;
            wp.SortBy = this.tbSortByField.Text;

            // Reverses the display mapping: 'None' becomes an empty string, 'Web & List' becomes
            // 'WebList', and 'Field' stores the field box's text, which may itself be empty.
            switch (this.cbGroupBy.SelectedValue)
            {
                case "None":
                    wp.GroupBy = "";
                    break;
                case "Web":
                    wp.GroupBy = "Web";
                    break;
                case "List":
                    wp.GroupBy = "List";
                    break;
                case "Web & List":
                    wp.GroupBy = "WebList";
                    break;
                default:
                    wp.GroupBy = this.tbGroupByField.Text;
                    break;
            }

            wp.GroupByDisplayName = this.tbGroupByDispName.Text;
            // The selected index becomes the enum value, the inverse of the cast in
            // CreateChildControls.
            wp.SearchScope = (wsrSearchScope)cbSiteCollection.SelectedIndex;
            wp.SiteCollections = this.tbSite.Text;
            wp.ListName = this.tbList.Text;
            // int.Parse throws for empty, non-numeric or out-of-range text such as '12a' or
            // '99999999999', and the empty catch keeps the part's previous limit; the same holds
            // for the page rows count below.
            try
            {
                wp.RowsLimit = int.Parse(this.tbRowsLimit.Text);
            }
            catch
            {
            }

            try
            {
                wp.PageRowsCount = int.Parse(this.tbPageRowsLimit.Text);
            }
            catch
            {
            }

            wp.DisplayFields = this.tbFields.Value;

            wp.HelperQuery = this.tbHelperQuery.Value;

            wp.SearchQuery = this.tbQuery.Text;

            // Only 'Asc' gives ascending; any other value stores descending.
            if (cbSortDir.SelectedValue == "Asc")
            {
                wp.SortDir = wsSortDirection.Asc;
            }
            else
            {
                wp.SortDir = wsSortDirection.Desc;
            }
            wp.PictureDescrLink = cbPictureAsLink.SelectedIndex == 1;
            // Set on every apply, whether or not any value changed.
            wp.Refill = true;
        }

    }
}
