/*
 * A SharePoint web part that runs one cross-site data query over lists of a single base type and
 * shows the rows in a pageable, filterable and optionally grouped SPGridView. CreateChildControls
 * drives everything: it registers the client script, checks the trial state, loads the file-icon
 * map and builds the grid columns from the parsed field list. FillData then builds an
 * SPSiteDataQuery, turns the result into a DataTable through Util.GetData, and binds it through an
 * ObjectDataSource that calls back into this same instance's GetTable. RowDataBound rewrites the
 * icon and link cells of each row. The parsed field list is cached in mFieldsList, and anything
 * that changes the field settings must reset it to null.
 */
using System;
using System.Xml.Serialization;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.ComponentModel;
using System.Web.UI.HtmlControls;
using System.Collections.Generic;
using System.IO;
using System.Collections.Specialized;
using System.Text;
using System.Data;

namespace Lorlevo.SPS2010.WebParts.BriroMex
{
    [ToolboxItem(false)]
    public class BriroMex : Microsoft.SharePoint.WebPartPages.WebPart
    {
        /// <summary>
        /// ExportMode.All lets every property travel with an exported web part definition. The
        /// label stays hidden until ShowError turns it on.
        /// </summary>
        public BriroMex()
        {           
            this.ExportMode = WebPartExportMode.All;
            this.PreRender += new EventHandler(BriroMex_PreRender);
            errLabel.Visible = false;
        }

        /// <summary>
        /// Cached result of FillViewFields. Null means the list is parsed again on the next call,
        /// so the DisplayFields and Refill setters reset it to null.
        /// </summary>
        private List<FieldInfo> mFieldsList = null;
        /// <summary>
        /// Base URL for the part's client resources. CreateChildControls loads BriroMex.js from
        /// here.
        /// </summary>
        private string _resPath = "/_wpresources/BriroMex/1.0.0.0__b53260305f33423e/";
        private bool mFilterByAudience;

        [Description("Filter By Audience")]
        [Category("Cross View Settings")]
        [WebDisplayName("Filter By Audience")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public bool FilterByAudience
        {
            get { return mFilterByAudience; }
            set { mFilterByAudience = value; }
        }


        /// <summary>
        /// FillData maps SiteCollection to Scope='SiteCollection' and SubTree to Scope='Recursive'.
        /// Site, the default, falls through to an empty Webs element, and SPSiteDataQuery then
        /// searches only the web that is opened.
        /// </summary>
        wsrSearchScope mSearchScope = wsrSearchScope.Site;

        [Description("Search Scope")]
        [Category("Cross View Settings")]
        [WebDisplayName("Search Scope")]
        [WebBrowsable(true)]
        [Personalizable(true)]        
        public wsrSearchScope SearchScope
        {
            get { return mSearchScope; }
            set { mSearchScope = value; }
        }


        /// <summary>
        /// Maps a file extension to an icon file name, read from docicon.xml by readIconsXml.
        /// defaultIcon is the fallback that RowDataBound uses when an extension has no entry.
        /// </summary>
        protected NameValueCollection fileTypeIcons;
        protected string defaultIcon;
        /// <summary>
        /// Cast to uint for SPSiteDataQuery.RowLimit. This caps the total row count across all
        /// lists, not the count per list.
        /// </summary>
        private int mResultsCount = 100;
        private int mPageRowsCount = 20;
        /// <summary>
        /// Entries are separated by '|', and each entry is "DisplayName;InnerName;Type;Filterable".
        /// The default is a single Title column.
        /// </summary>
        private string mFields = "Title;Title;Text;True";
        private string mQuery = "";
        private string mContentTypeID = "";
        private string mSiteCollections = "";
        private string mGroupBy = "";
        private string mListName = "";
        /// <summary>
        /// SharePoint list base type as text. "0" means generic lists, which get the attachment
        /// column and display-form links. "1" means document libraries, which get file-type icons
        /// and direct file links.
        /// </summary>
        private string mListBaseType = "0";
        private string mSortBy = "";
        bool mPictureDescrLink = false;
        /// <summary>
        /// Heading used for the grouping column when GroupBy is one of the pseudo-columns Web, List
        /// or WebList.
        /// </summary>
        private string mGroupByDisplayName = "Source";
        private string mHelperQuery = "";

        [Description("Rows limit")]
        [Category("Cross View Settings")]
        [WebDisplayName("Rows limit")]        
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]        
        public int RowsLimit
        {
            get { return mResultsCount; }
            set { mResultsCount = value; }
        }

        [Category("Cross View Settings")]
        [WebDisplayName("Page Rows Count")]
        [Description("Page Rows Count")]
        [WebBrowsable(true)]                
        [Personalizable(PersonalizationScope.Shared)]
        public int PageRowsCount
        {
            get { return mPageRowsCount; }
            set { mPageRowsCount = value; }
        }

        [Description("Display Fields")]
        [Category("Cross View Settings")]
        [WebDisplayName("Display Fields")]        
        [WebBrowsable(true)]                
        [Personalizable(PersonalizationScope.Shared)]
        public string DisplayFields
        {
            get { return mFields; }
            set
            {
                // The stored text is URL-decoded. Clearing the cache makes the next FillViewFields
                // parse the new value.
                mFields = HttpUtility.UrlDecode(value);
                mFieldsList = null;
            }
        }

        [Description("HelperQuery")]
        [Category("Cross View Settings")]
        [WebDisplayName("HelperQuery")]        
        [WebBrowsable(true)]                
        [Personalizable(PersonalizationScope.Shared)]
        public string HelperQuery
        {
            get { return mHelperQuery; }
            set { mHelperQuery = HttpUtility.UrlDecode(value); }
        }

        [Description("Query")]
        [Category("Cross View Settings")]
        [WebDisplayName("Query")]        
        [WebBrowsable(true)]                
        [Personalizable(PersonalizationScope.Shared)]
        public string SearchQuery
        {
            get { return mQuery; }
            // A non-empty query replaces the generated GetQuery condition entirely. FillData
            // substitutes the [TODAY] and [ME] tokens in it.
            set { mQuery = value.Trim(); }
        }

        [Description("Content type ID (GUID)")]
        [Category("Cross View Settings")]
        [WebDisplayName("Content Type Id")]        
        [WebBrowsable(true)]                
        [Personalizable(PersonalizationScope.Shared)]
        public string ContentTypeId
        {
            get { return mContentTypeID; }
            // Used as a BeginsWith prefix on ContentTypeId, so content types derived from this ID
            // also match.
            set { mContentTypeID = value.Trim(); }
        }

        [Description("Site Collections")]
        [Category("Cross View Settings")]
        [WebDisplayName("Site Collections")]        
        [WebBrowsable(true)]                
        [Personalizable(PersonalizationScope.Shared)]
        public string SiteCollections
        {
            get { return mSiteCollections; }
            // URL opened with new SPSite in FillData. When it is blank, the current web's URL is
            // used instead.
            set { mSiteCollections = value.Trim(); }
        }

        [Category("Cross View Settings")]
        [WebDisplayName("List Name")]
        [Description("List Name")]
        [WebBrowsable(true)]                
        [Personalizable(PersonalizationScope.Shared)]
        public string ListName
        {
            get { return mListName; }
            // When set, FillData looks the list up by title in the opened web and restricts the
            // query to that one list's ID.
            set { mListName = value.Trim(); }
        }

        [Description("Sort items by this field")]
        [Category("Cross View Settings")]
        [WebDisplayName("Order By")]        
        [WebBrowsable(true)]                
        [Personalizable(PersonalizationScope.Shared)]
        public string SortBy
        {
            get { return mSortBy; }
            // Matched case-insensitively against the display names in the field list. The sort is
            // applied only on the first load or on a refill.
            set { mSortBy = value.Trim(); }
        }

        [Description("Group items by this field")]
        [Category("Cross View Settings")]
        [WebDisplayName("Group By")]        
        [WebBrowsable(true)]                
        [Personalizable(PersonalizationScope.Shared)]
        public string GroupBy
        {
            get { return mGroupBy; }
            // Holds a display name from the field list. Any non-empty value turns sorting off and
            // turns grouping on.
            set { mGroupBy = value.Trim(); }
        }

        [Category("Cross View Settings")]
        [WebDisplayName("Group By Display Name")]
        [WebBrowsable(true)]
        [Description("Group By Display Name")]
        [Personalizable(PersonalizationScope.Shared)]
        public string GroupByDisplayName
        {
            get { return mGroupByDisplayName; }
            set
            {
                mGroupByDisplayName = value.Trim();
                // A blank heading falls back to "Source", so the group header always has a name.
                if (mGroupByDisplayName == "")
                    mGroupByDisplayName = "Source";
            }
        }

        [WebBrowsable(true)]
        [WebDisplayName("List Type")]
        [Personalizable(PersonalizationScope.Shared)]
        [Category("Cross View Settings")]
        [Description("List Type Name")]
        public string ListTypeName
        {
            get { return mListBaseType; }
            set { mListBaseType = value.Trim(); }
        }

        SPGridView gvStaticData;
        /// <summary>
        /// Table produced by the last FillData. GetTable returns it to the ObjectDataSource.
        /// </summary>
        protected DataTable dtTable;
        ObjectDataSource ds = null;
        /// <summary>
        /// Set by ShowError. CreateChildControls then stops right after adding the error label.
        /// </summary>
        bool bError = false;

        [Description("Sort Direction")]
        [Category("Cross View Settings")]
        [WebDisplayName("Sort Direction")]        
        [WebBrowsable(true)]                
        [Personalizable(true)]
        [DefaultValue(wsSortDirection.Asc)]
        public wsSortDirection SortDir
        {
            get { return mSortDir; }
            set { mSortDir = value; }
        }

        wsSortDirection mSortDir = wsSortDirection.Asc;

        [Description("Use Picture Description as link")]
        [Category("Cross View Settings")]
        [WebDisplayName("Picture Description as link")]        
        [WebBrowsable(true)]
        [Personalizable(true)]
        public bool PictureDescrLink
        {
            get { return mPictureDescrLink; }
            set { mPictureDescrLink = value; }
        }

        /// <summary>
        /// Trial flags computed by CheckLicense and carried across postbacks in ViewState.
        /// </summary>
        bool bTrial = false;

        bool bTrialExpired = false;

        bool bRefill = false;
        /// <summary>
        /// Assigning any value, true or false, rebuilds the whole part. It clears the data source,
        /// the table, the child controls and the field cache, then runs CreateChildControls with
        /// bRefill set so FillData applies the initial sort even on a postback. The finally block
        /// resets the flag even if the rebuild throws.
        /// </summary>
        public bool Refill
        {
            get { return bRefill; }
            set
            {
                bRefill = true;
                try
                {
                    ds = null;
                    dtTable = null;
                    Controls.Clear();
                    mFieldsList = null;
                    CreateChildControls();
                }
                finally
                {
                    bRefill = false;
                }
            }
        }

        private void BriroMex_PreRender(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Loads the icon map once per instance; the null check skips it on later calls. The path
        /// is the physical _layouts folder followed by ..\xml\docicon.xml.
        /// </summary>
        protected void readIconsXml()
        {
            if (fileTypeIcons != null)
                return;
            fileTypeIcons = new NameValueCollection();
            string directory = MapPathSecure("~/_layouts/");
            directory = Path.Combine(directory, @"..\xml\docicon.xml");
            using (XmlReader reader = XmlReader.Create(directory))
            {
                // Positions the reader on the first Mapping under ByExtension. The do/while loop
                // then walks its sibling Mapping elements.
                reader.ReadToFollowing("ByExtension");
                reader.ReadToFollowing("Mapping");
                do
                {
                    readOneNodeMapping(reader);
                }
                while (reader.ReadToNextSibling("Mapping"));
                // After the extension mappings, the Value of the first Mapping under Default
                // becomes defaultIcon.
                reader.ReadToFollowing("Default");
                reader.ReadToFollowing("Mapping");
                defaultIcon = reader.GetAttribute("Value");
            }
        }

        protected void readOneNodeMapping(XmlReader reader)
        {
            string key = null;
            string value = null;
            value = reader.GetAttribute("Value");
            key = reader.GetAttribute("Key");
            // Only mappings that carry both Key and Value are kept. NameValueCollection keeps
            // duplicate keys, and a lookup of such a key returns their values joined by commas.
            if (key != null && value != null)
                fileTypeIcons.Add(key, value);
        }

        /// <summary>
        /// Builds the ordered field list. Hidden system fields come first, then an optional
        /// grouping pseudo-column, then the user fields from mFields, with Title as the fallback.
        /// CreateChildControls and FillData both depend on this order.
        /// </summary>
        private void FillViewFields()
        {
            string[] strFields;
            string[] strF2;
            if (mFieldsList != null)
                return;

            // Drops a trailing '|'. The empty-entry check in the split loop also covers a leftover
            // separator.
            if (mFields.EndsWith("|"))
                mFields = mFields.Substring(0, mFields.Length - 1);

            mFieldsList = new List<FieldInfo>();
            FieldInfo finfo = new FieldInfo();
            // ID and EncodedAbsUrl are hidden but not excluded, so FillData requests them in
            // ViewFields.
            finfo.Hidden = true;
            finfo.FieldInnerName = "ID";
            finfo.FieldDisplayName = "ID";
            mFieldsList.Add(finfo);

            finfo = new FieldInfo();
            finfo.Hidden = true;
            finfo.FieldInnerName = "EncodedAbsUrl";
            finfo.FieldDisplayName = "EncodedAbsUrl";
            mFieldsList.Add(finfo);

            finfo = new FieldInfo();
            finfo.Hidden = true;
            finfo.FieldInnerName = "weburl";
            finfo.FieldDisplayName = "weburl";
            // Fields marked ExcludedFromQuery never reach ViewFields. weburl and ListId are read
            // from the data table by the display-form link.
            finfo.ExcludedFromQuery = true;
            mFieldsList.Add(finfo);

            finfo = new FieldInfo();
            finfo.Hidden = true;
            finfo.FieldInnerName = "ListId";
            finfo.FieldDisplayName = "ListId";
            finfo.ExcludedFromQuery = true;
            mFieldsList.Add(finfo);

            finfo = new FieldInfo();
            finfo.Hidden = true;
            // This field feeds the icon column: the first attachment URL for lists, the DocIcon
            // extension for libraries.
            if (mListBaseType == "0")
            {
                finfo.FieldInnerName = "firstattachmenturl";
                finfo.FieldDisplayName = "firstattachmenturl";
            }
            else
            {
                finfo.FieldInnerName = "DocIcon";
                finfo.FieldDisplayName = "DocIcon";
            }
            finfo.ExcludedFromQuery = true;
            mFieldsList.Add(finfo);

            // Libraries get URL for the direct file link. Other base types get ContentTypeId for
            // the display-form link.
            if (mListBaseType == "1")
            {
                finfo = new FieldInfo();
                finfo.Hidden = true;
                finfo.FieldInnerName = "URL";
                finfo.FieldDisplayName = "URL";
                finfo.ExcludedFromQuery = true;
                mFieldsList.Add(finfo);
            }
            else
            {
                finfo = new FieldInfo();
                finfo.Hidden = true;
                finfo.FieldInnerName = "ContentTypeId";
                finfo.FieldDisplayName = "ContentTypeId";
                finfo.ExcludedFromQuery = true;
                mFieldsList.Add(finfo);
            }

            // The grouping pseudo-columns are not hidden, so the first visible field can be one of
            // them. CreateChildControls skips past it when it picks the link column.
            switch (mGroupBy)
            {
                case "Web":
                    finfo = new FieldInfo();
                    finfo.FieldInnerName = "Web";
                    finfo.FieldDisplayName = "Web";
                    finfo.ExcludedFromQuery = true;
                    mFieldsList.Add(finfo);
                     break;
                case "List":
                    finfo = new FieldInfo();
                    finfo.FieldInnerName = "List";
                    finfo.FieldDisplayName = "List";
                    finfo.ExcludedFromQuery = true;
                    mFieldsList.Add(finfo);
                    break;
                case "WebList":
                    finfo = new FieldInfo();
                    finfo.FieldInnerName = "WebList";
                    finfo.FieldDisplayName = "WebList";
                    finfo.ExcludedFromQuery = true;
                    mFieldsList.Add(finfo);
                    break;
            }

            // Records the count before the user fields are added, so the fallback below can tell
            // whether any were parsed.
            int iCount = mFieldsList.Count;
            strFields = mFields.Split('|');
            foreach (string strMap in strFields)
            {
                if (strMap == "")
                    continue;
                // Each entry needs at least four parts, or the indexing throws. For example,
                // "Title;Title;Text;True" gives display name Title, inner name Title, type Text,
                // and filterable; any fourth value other than "false", in any case, counts as
                // filterable.
                strF2 = strMap.Split(';');

                finfo = new FieldInfo();
                finfo.FieldDisplayName = strF2[0];
                finfo.FieldInnerName = strF2[1];
                finfo.FieldType = strF2[2];
                if (strF2[3].ToLower() == "false")
                    finfo.Filterable = false;
                else
                    finfo.Filterable = true;
                finfo.Hidden = false;
                mFieldsList.Add(finfo);
            }

            // When mFields holds no usable entry, a visible, filterable Title field is added, so
            // at least one user column always exists.
            if (mFieldsList.Count == iCount)
            {
                finfo = new FieldInfo();
                finfo.FieldDisplayName = "Title";
                finfo.FieldInnerName = "Title";
                finfo.FieldType = "Text";
                finfo.Filterable = true;
                finfo.Hidden = false;
                mFieldsList.Add(finfo);
            }

        }

        public override ToolPart[] GetToolParts()
        {
            // The custom tool part comes first, so it appears above the standard web part settings
            // in the tool pane.
            ToolPart[] toolparts = new ToolPart[2];
            WebPartToolPart wptoolpart = new WebPartToolPart();
            CrossViewToolPart custom = new CrossViewToolPart();
            toolparts[0] = custom;
            toolparts[1] = wptoolpart;
            return toolparts;
        }

        System.Web.UI.WebControls.Label errLabel=new System.Web.UI.WebControls.Label();

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            // Registers BriroMex.js from the resource path under the key "CrossViewJS".
            if (!this.Page.ClientScript.IsClientScriptBlockRegistered("CrossViewJS"))
            {
                this.Page.ClientScript.RegisterClientScriptInclude(
                            this.GetType(), "CrossViewJS", _resPath + @"BriroMex.js");
            }

            // The error label is added before the grid, so any message from ShowError renders
            // above the data.
            errLabel.ForeColor = System.Drawing.Color.Red;
            errLabel.Font.Bold = true;
            errLabel.Visible = false;
            this.Controls.Add(errLabel);

            // Once an error has been flagged, this run and later rebuilds show only the label.
            if (bError)
                return;

            // An expired trial shows a message and builds no grid.
            CheckLicense();
            if (bTrialExpired)
            {
                ShowError("Trial version expired");
                return;
            }

            // The icon map must be loaded before binding, because RowDataBound reads it for
            // document libraries.
            readIconsXml();

            gvStaticData = new SPGridView();
            gvStaticData.ID = "wsGrid";
            gvStaticData.RowDataBound += new GridViewRowEventHandler(gvStaticData_RowDataBound);
            gvStaticData.AllowFiltering = true;
            // SPGridView fills the format with the value as {0} and the field as {1}. Filtering
            // column Title_plain on Foo sets the data source's FilterExpression to "Title_plain =
            // 'Foo'".
            gvStaticData.FilteredDataSourcePropertyName = "FilterExpression";
            gvStaticData.FilteredDataSourcePropertyFormat = "{1} = '{0}'";

            // Sorting is enabled only when no grouping is configured.
            if (mGroupBy == "")
                gvStaticData.AllowSorting = true;

            gvStaticData.Sorting += new GridViewSortEventHandler(gvStaticData_Sorting);
            gvStaticData.PageIndexChanging += new GridViewPageEventHandler(gvStaticData_PageIndexChanging);

            gvStaticData.AutoGenerateColumns = false;

            FillViewFields();

            // iFirst is the index of the first visible field. The system fields are all hidden, so
            // this is the grouping pseudo-column or the first user field.
            int iFirst = 0;
            int i = 0;
            for (i = 0; i < mFieldsList.Count; i++)
                if (!mFieldsList[i].Hidden)
                {
                    iFirst = i;
                    break;
                }
            string sGroupField="";
            if (mGroupBy != "")
            {
                // Matches case-insensitively on the display name. The loop does not break, so the
                // last matching field wins. Grouping uses the InnerName_plain column of the data
                // table.
                for (i = iFirst; i < mFieldsList.Count; i++)
                {
                    if (mGroupBy.ToLower() == mFieldsList[i].FieldDisplayName.ToLower())
                        sGroupField = mFieldsList[i].FieldInnerName+"_plain";
                }
            }

            // A GroupBy that names no listed field stops the build with a message instead of
            // grouping on a missing column.
            if (mGroupBy != "" && sGroupField=="")
            {
                ShowError("Field 'Group By Field' must be present in the Selected fields");
                return;
            }
            if (sGroupField != "")
            {
                gvStaticData.GroupField = sGroupField;
                gvStaticData.AllowGrouping = true;
                gvStaticData.AllowGroupCollapse = true;
                gvStaticData.DisplayGroupFieldName = true;
                // The pseudo-columns show the configured heading. Any other group field shows its
                // own display name.
                if (mGroupBy == "Web" || mGroupBy == "List" || mGroupBy == "WebList")
                    gvStaticData.GroupFieldDisplayName = mGroupByDisplayName;
                else
                    gvStaticData.GroupFieldDisplayName = mGroupBy;
                gvStaticData.GroupImageDescriptionField = "";
            }

            // The icon column is always grid column 0; RowDataBound relies on that position. For
            // lists it also gets the attachment header image.
            BoundField icofield = new BoundField();
            if (mListBaseType == "0")
            {
                icofield.HeaderImageUrl = "/_layouts/images/attach.gif";
                icofield.DataField = "firstattachmenturl";
            }
            else
                icofield.DataField = "DocIcon";
            icofield.HtmlEncode = false;
            // A width of 1 shrinks the icon column to its content.
            icofield.HeaderStyle.Width = 1;
            icofield.ControlStyle.Width = 1;
            icofield.HeaderStyle.VerticalAlign = VerticalAlign.Top;
            icofield.ItemStyle.VerticalAlign = VerticalAlign.Top;
            gvStaticData.Columns.Add(icofield);

            // Skips a grouping pseudo-column so the link goes on a real field. For example, with
            // GroupBy "Web" and the default fields, the list is ID, EncodedAbsUrl, weburl, ListId,
            // firstattachmenturl, ContentTypeId, Web, Title: iFirst moves from 6 (Web) to 7
            // (Title).
            if ((mFieldsList[iFirst].FieldDisplayName == "Web") || (mFieldsList[iFirst].FieldDisplayName == "WebList") || (mFieldsList[iFirst].FieldDisplayName == "List"))
                iFirst++;
            HyperLinkField link = new HyperLinkField();
            if ((mFieldsList[iFirst].FieldDisplayName == "Web") || (mFieldsList[iFirst].FieldDisplayName == "WebList") || (mFieldsList[iFirst].FieldDisplayName == "List"))
                link.HeaderText = mGroupByDisplayName;
            else
                link.HeaderText = mFieldsList[iFirst].FieldDisplayName;
            link.DataTextField = mFieldsList[iFirst].FieldInnerName;
            // The real target is set through the format string below. For lists, RowDataBound
            // later moves that target into an onclick handler.
            link.NavigateUrl = "#";
            if (mListBaseType == "0")
            {
                // For lists, the link opens _layouts/listform.aspx with PageType=4, built from the
                // row's weburl, ListId, ID and content type ID.
                link.DataNavigateUrlFields = new string[] { "weburl", "ListId", "ID", "ContentTypeID" };
                link.DataNavigateUrlFormatString = "{0}/_layouts/listform.aspx?PageType=4&ListId={1}&ID={2}&ContentTypeID={3}";
            }
            else
            {
                // For libraries, the row's URL column is used as the link target as-is.
                link.DataNavigateUrlFields = new string[] { "URL" };
                link.DataNavigateUrlFormatString = "{0}";
            }

            link.SortExpression = mFieldsList[iFirst].FieldInnerName+"_plain";
            gvStaticData.Columns.Add(link);
            // FilterDataFields lists one entry per grid column. The leading empty entry keeps the
            // icon column unfilterable. The link column filters on its raw inner name, and the
            // later columns filter on the _plain variant.
            gvStaticData.FilterDataFields = "," + mFieldsList[iFirst].FieldInnerName;

            // Every remaining field becomes a bound column, including the hidden system fields.
            // Values render without HTML encoding, so markup in the data table reaches the page as
            // markup.
            for (i = iFirst + 1; i < mFieldsList.Count; i++)
            {
                BoundField bfield = new BoundField();
                bfield.HeaderText = mFieldsList[i].FieldDisplayName;
                bfield.DataField = mFieldsList[i].FieldInnerName;
                bfield.HtmlEncode = false;
                String sFilterColumn = "";
                sFilterColumn = mFieldsList[i].FieldInnerName + "_plain";

                if (!String.IsNullOrEmpty(gvStaticData.FilterDataFields))
                    gvStaticData.FilterDataFields = gvStaticData.FilterDataFields + "," + sFilterColumn;
                else
                    gvStaticData.FilterDataFields = sFilterColumn;


                bfield.SortExpression = mFieldsList[i].FieldInnerName + "_plain";
                // The grouped field's own column is hidden, because the group headers already show
                // its value.
                if (mFieldsList[i].FieldDisplayName.ToLower() == mGroupBy.ToLower())
                    bfield.Visible = false;

                gvStaticData.Columns.Add(bfield);
            }


            panelStaticData = new Panel();
            panelStaticData.ID = "aggregator-panel";
            panelStaticData.CssClass = "aggregator-panel";

            
            panelStaticData.Controls.Add(gvStaticData);
            
            this.Controls.Add(panelStaticData);
            // Paging is set up before FillData binds, so the first bind already uses the
            // configured page size.
            gvStaticData.PageSize = mPageRowsCount;
            gvStaticData.PagerTemplate = null;
            gvStaticData.AllowPaging = true;

            // FillData runs after the grid is in the control tree. It adds the data source to this
            // part's Controls and binds, so DataSourceID resolves to a control in the same
            // container.
            FillData();

            // The footer is a separator row with a blank image and the ms-partline style, followed
            // by a row hidden with display:none.
            Table footerTable = new Table();
            footerTable.CellPadding = 0;
            footerTable.CellSpacing = 0;
            footerTable.Width = Unit.Percentage(100.0);
            Controls.Add(footerTable);
            TableRow footerRow = new TableRow();
            footerTable.Rows.Add(footerRow);
            TableCell footerCell = new TableCell();
            footerRow.Cells.Add(footerCell);
            Image blankImage = new Image();
            blankImage.ImageUrl = "/_layouts/images/blank.gif";
            footerCell.CssClass = "ms-partline";
            footerCell.Controls.Add(blankImage);

            footerRow = new TableRow();
            footerTable.Rows.Add(footerRow);
            footerCell = new TableCell();
            footerCell.Style.Add(HtmlTextWriterStyle.Display, "none");
            footerRow.Cells.Add(footerCell);
            footerCell.Text = "<H1>Lorlevo</H1>";
        }

        void gvStaticData_PageIndexChanging(object sender, GridViewPageEventArgs e)
        {
            // Rebinding makes the ObjectDataSource call GetTable again. It returns the table
            // rebuilt by CreateChildControls during this request.
            gvStaticData.PageIndex = e.NewPageIndex;
            gvStaticData.DataBind();
        }

        void gvStaticData_Sorting(object sender, GridViewSortEventArgs e)
        {
        }

        void gvStaticData_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            // Header, footer, pager and group rows are left alone.
            if (e.Row.RowType != DataControlRowType.DataRow)
                return;
            int ind;
            // With grouping on, the code expects one extra leading cell in each row. That puts the
            // icon at 1 and the link at 2, instead of 0 and 1.
            if (gvStaticData.AllowGrouping)
                ind = 2;
            else
                ind = 1;
            if (e.Row.Cells[ind].Controls.Count > 0 && e.Row.Cells[ind].Controls[0] is HyperLink)
            {
                // The icon cell holds the raw bound value: an attachment URL for lists, or a
                // DocIcon extension for libraries.
                string iconText = e.Row.Cells[ind-1].Text;
                HyperLink hlnk;
                if (mListBaseType == "0")
                {
                    // "&nbsp;" is what a BoundField renders for an empty value. Only a real
                    // attachment URL becomes a clickable paperclip; otherwise the cell is left
                    // blank.
                    if (iconText != "" && iconText != "&nbsp;")
                        e.Row.Cells[ind - 1].Text = "<a href='" + HttpUtility.HtmlAttributeEncode(iconText) + "' onmousedown=\"return VerifyHref(this, event, '1', 'SharePoint.OpenDocuments.3', '');return false;\" onclick=\"DispDocItemExWithServerRedirect(this, event, 'FALSE', 'FALSE', 'FALSE', 'SharePoint.OpenDocuments.3', '1', '');return false;\" tabIndex=1> <img border=0 src='/_layouts/images/attach.gif' style='cursor:pointer'  /></a>";
                    else
                        e.Row.Cells[ind - 1].Text = "&nbsp;";
                    hlnk = (HyperLink)e.Row.Cells[ind].Controls[0];
                    // For lists, the display-form URL moves into a cell click handler that calls
                    // wscv_showproperties. The link's own navigation is then replaced, so a click
                    // runs that handler instead of following the URL.
                    e.Row.Cells[ind].Attributes.Add("onclick", "wscv_showproperties(event, '" + hlnk.NavigateUrl + "')");
                    hlnk.NavigateUrl = "javascript: function(){return true;}";
                    hlnk = null;
                }
                else
                {
                    // For libraries, the link keeps its file URL and gets the SharePoint
                    // open-document click and mousedown handlers.
                    hlnk = (HyperLink)e.Row.Cells[ind].Controls[0];
                    hlnk.Attributes.Add("onclick", "DispDocItemExWithServerRedirect(this, event, 'FALSE', 'FALSE', 'FALSE', 'SharePoint.OpenDocuments.3', '1', '');return false;");
                    hlnk.Attributes.Add("onmousedown", "return VerifyHref(this, event, '1', 'SharePoint.OpenDocuments.3', '');return false;");
                    hlnk = null;
                    string strIcon = "";
                    try
                    {
                        // NameValueCollection returns null for a missing key. An unknown or empty
                        // extension therefore falls back to defaultIcon below.
                        strIcon = fileTypeIcons[iconText];
                    }
                    catch
                    { }
                    if (string.IsNullOrEmpty(strIcon))
                        strIcon = defaultIcon;

                    e.Row.Cells[ind - 1].Text = "<img border=0 src='/_layouts/images/" + strIcon + "' />";
                }
            }
        }


        private void FillData()
        {
            
            SPSiteDataQuery q = new SPSiteDataQuery();
           
            switch (mSearchScope)
            {
                case wsrSearchScope.SiteCollection:
                    q.Webs = "<Webs Scope='SiteCollection' />";
                    break;
                case wsrSearchScope.SubTree:
                    q.Webs = "<Webs Scope='Recursive' />";
                    break;
                default:
                    q.Webs = "";
                    break;
            }
            // MaxListLimit='0' lifts the cap on how many lists are searched. Hidden='FALSE' leaves
            // hidden lists out.
            q.Lists = @"<Lists BaseType='" + mListBaseType + "' MaxListLimit='0' Hidden='FALSE'/>";
            
            q.RowLimit = (uint)mResultsCount;

            if (mQuery != "")
            {
                // [TODAY] is replaced by the current date at noon UTC, in the form
                // yyyy-MM-ddT12:00:00Z.
                string d = DateTime.Today.ToString("yyyy-MM-dd") + "T12:00:00Z";

                // An anonymous visitor has no user, and [ME] then matches no one.
                SPUser user = SPContext.Current.Web.CurrentUser;
                string me = user != null ? user.Name : "";
                string rval = mQuery;

                if (mContentTypeID != "")
                {
                    // Wraps the existing condition in an And with the content-type BeginsWith.
                    // "<Where><Eq>…</Eq></Where>" becomes
                    // "<Where><And><BeginsWith>…</BeginsWith><Eq>…</Eq></And></Where>"; pos+7 is
                    // just past "<Where>". A query with no <Where> gets no content-type filter.
                    int pos = rval.IndexOf("<Where>", StringComparison.OrdinalIgnoreCase);
                                                                         
                    if (pos >= 0)
                    {
                        rval = rval.Insert(pos+7,"<And><BeginsWith><FieldRef Name='ContentTypeId'/><Value Type='Text'>" + mContentTypeID + "</Value></BeginsWith>");
                        pos = rval.IndexOf("</Where>", StringComparison.OrdinalIgnoreCase);

                        rval = rval.Insert(pos, "</And>");
                    }
                }
                // The tokens are replaced after the insert, so the inserted text is scanned too.
                q.Query = rval.Replace("[TODAY]", d).Replace("[ME]", me);
            }

            else
                q.Query = "<Where>" + GetQuery() + "</Where>";
            
            FillViewFields();

            StringBuilder sVF = new StringBuilder();
            // ViewFields lists only the hidden fields that are not excluded, plus any field whose
            // inner name is Title. With the default settings that is ID, EncodedAbsUrl and Title.
            for (int iV = 0; iV < mFieldsList.Count; iV++)
            {
                if (mFieldsList[iV].ExcludedFromQuery)
                    continue;
                if(mFieldsList[iV].Hidden)
                {
                    sVF.Append("<FieldRef Name='" + mFieldsList[iV].FieldInnerName + "' />");
                    continue;
                }
                if(mFieldsList[iV].FieldInnerName.ToLower() == "title")
                {
                    sVF.Append("<FieldRef Name='" + mFieldsList[iV].FieldInnerName + "' />");
                    continue;
                }
            }

            string sViewFields = sVF.ToString();

            q.ViewFields = sViewFields;

            DataTable tbl;
            // The table is reset before the query, so an early error return leaves an empty table
            // rather than the previous result.
            dtTable = new DataTable();
            string sSiteCollections = "";
            if (mSiteCollections.Trim() == "")
                sSiteCollections = SPContext.Current.Web.Url;
            else
                sSiteCollections = mSiteCollections;


            try
            {
                // The using blocks dispose the SPSite and SPWeb even when the query throws.
                using (SPSite site = new SPSite(sSiteCollections))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        if (mListName != "")
                        {
                            SPList li = null;
                            try
                            {
                                // The indexer throws for an unknown title, which is reported as
                                // "List not found". The Lists element is then replaced by this
                                // single list's ID, so the BaseType filter no longer applies.
                                li = web.Lists[mListName];
                            }
                            catch 
                            {
                                ShowError("List not found");
                                return;
                            }
                            q.Lists = "<Lists><List ID=\"" + li.ID.ToString() + "\" /></Lists>";
                        }

                        // Util.GetData receives the raw site data, the field list, the scope and
                        // the picture-link flag, and returns the table the grid binds to.
                        tbl = Util.GetData(sSiteCollections, web.GetSiteData(q), mFieldsList, mSearchScope, mPictureDescrLink);
                    }
                }
            }
            catch
            {
                ShowError("Check Query and/or Site URL");
                return;
            }
            dtTable = tbl;

            // ObjectCreating hands back this instance, so GetTable runs on this object and its
            // dtTable rather than on a new instance of the type.
            ds = new ObjectDataSource();
            // Prefixing the part's ID keeps the data source ID unique when several of these parts
            // share a page.
            ds.ID = ID + "myDataSource";
            ds.TypeName = this.GetType().AssemblyQualifiedName;
            ds.SelectMethod = "GetTable";
            ds.ObjectCreating += new ObjectDataSourceObjectEventHandler(ds_ObjectCreating);
            ds.Filtering += new ObjectDataSourceFilteringEventHandler(ds_Filtering);
            this.Controls.Add(ds);
            gvStaticData.DataSourceID = ds.ID;
            try
            {
                gvStaticData.DataBind();
            }
            catch
            {
                ShowError("Web Part properties are incorrect.");
                return;
            }

            // The configured sort is applied only on a first load or a refill. On other postbacks
            // the grid keeps whatever sort its own state carries.
            if (!Page.IsPostBack || bRefill)
            {
                if (mSortBy != "")
                {
                    string str = "";
                    for (int i = 0; i < mFieldsList.Count; i++)
                    {
                        // The first case-insensitive display-name match wins, and the sort uses
                        // its _plain column.
                        if (mFieldsList[i].FieldDisplayName.ToLower() == mSortBy.ToLower())
                        {
                            str = mFieldsList[i].FieldInnerName + "_plain";
                            break;
                        }
                    }
                    if(str=="")
                    {
                        ShowError("Field 'Sort By Field' must be present in the Selected fields");
                        return;
                    }

                    if (mSortDir == wsSortDirection.Asc)
                        gvStaticData.Sort(str, SortDirection.Ascending);
                    else
                        gvStaticData.Sort(str, SortDirection.Descending);
                }
            }
        }

        /// <summary>
        /// Computes the trial flags once and stores them in ViewState, so postbacks reuse them. A
        /// missing file at the fixed path counts as expired. A length of exactly 3 bytes clears
        /// both flags. Any other length starts a 30-day window from the file's creation time. Any
        /// exception counts as a trial that has not expired.
        /// </summary>
        private void CheckLicense()
        {
            if (ViewState["TRIAL"] == null)
            {
                try
                {
                    string FilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles) + "\\Microsoft Shared\\Web Server Extensions\\14\\template\\images\\edwcwp.jpg";

           
                    if (!File.Exists(FilePath)) 
                    {
                        bTrialExpired = true;
                        bTrial = true;
                    }
                    else 
                    {
                        FileInfo fl=new FileInfo(FilePath);

                        if (fl.Length == 3)
                        {
                            bTrial = false;
                            bTrialExpired = false;
                        }
                        else
                        {
                            bTrial = true;
                            // CreationTime carries a time of day while Today is midnight. A file
                            // created at 10:00 on day 0 is still valid on day 30 and expired from
                            // day 31.
                            bTrialExpired = fl.CreationTime.AddDays(30) < DateTime.Today;
                        }

                    }
                }
                catch 
                {
                    bTrial = true;
                    bTrialExpired = false;
                }

                ViewState["TRIALEXPIRED"] = bTrialExpired;
                ViewState["TRIAL"] = bTrial;
            }
            else
            {
                bTrial = (bool)ViewState["TRIAL"];
                bTrialExpired = (bool)ViewState["TRIALEXPIRED"];
            }
        }

        /// <summary>
        /// Filtering is left to the ObjectDataSource's FilterExpression, which applies to the
        /// DataTable that GetTable returns.
        /// </summary>
        void ds_Filtering(object sender, ObjectDataSourceFilteringEventArgs e)
        {
        }

        /// <summary>
        /// Supplies this web part as the object that the data source calls GetTable on.
        /// </summary>
        void ds_ObjectCreating(object sender, ObjectDataSourceEventArgs e)
        {
            e.ObjectInstance = this;
        }

        private string GetInnerName(string sName, ref string fieldID, ref string fieldType)
        {
            string sInnerName = "";
            string sID = "";
            string sfType = "";
            fieldID = "";
            if (sName == "")
                return "";

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                string sSiteCollections = "";
                if (mSiteCollections.Trim() != "")
                    sSiteCollections = mSiteCollections;
                else
                    sSiteCollections = SPContext.Current.Web.Url;

                using (SPSite site = new SPSite(sSiteCollections))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        for (SPWeb theSPWeb = web; theSPWeb != null; theSPWeb = theSPWeb.ParentWeb)
                        {
                            if (theSPWeb.Fields.ContainsField(sName))
                            {
                                SPField f;
                                try
                                {
                                    f = theSPWeb.Fields[sName];
                                }
                                catch
                                {
                                    f = theSPWeb.Fields.GetField(sName);
                                }

                                sInnerName = f.InternalName;
                                sID = f.Id.ToString();
                                sfType = f.FieldValueType.ToString();
                                break;
                            }
                        }
                    }
                }
            });

            fieldID = sID;
            fieldType = sfType;
            return sInnerName;
        }



        /// <summary>
        /// Select method of the ObjectDataSource. It returns the table from the last FillData, or
        /// null right after Refill clears it.
        /// </summary>
        public DataTable GetTable()
        {
            return dtTable;
        }

        /// <summary>
        /// Builds the default CAML condition. It uses a content-type prefix or a non-null
        /// Title/FileLeafRef, and for libraries also requires a non-null DocIcon. CAML And takes
        /// exactly two operands, so three or more conditions nest left to right. For example, a
        /// library with no content type gives "&lt;And&gt;&lt;IsNotNull
        /// FileLeafRef/&gt;&lt;IsNotNull DocIcon/&gt;&lt;/And&gt;".
        /// </summary>
        private string GetQuery()
        {
            StringCollection sc = new StringCollection();

            if (mContentTypeID != "")
                sc.Add("<BeginsWith><FieldRef Name='ContentTypeId'/><Value Type='Text'>" + mContentTypeID + "</Value></BeginsWith>");
            else
            {
                if (ListTypeName == "1")
                    sc.Add("<IsNotNull><FieldRef Name=\"FileLeafRef\" /></IsNotNull>");
                else
                    sc.Add("<IsNotNull><FieldRef Name=\"Title\" /></IsNotNull>");
            }
            if (ListTypeName == "1")
                sc.Add("<IsNotNull><FieldRef Name=\"DocIcon\" /></IsNotNull>");

            if (sc.Count == 0)
                return "";
            if (sc.Count == 1)
                return sc[0];


            string s = "";

            if (sc.Count > 1)
            {
                s = string.Format("<And>{0}{1}</And>", sc[0], sc[1]);

                for (int i = 2; i < sc.Count; i++)
                {
                    s = string.Format("<And>{0}{1}</And>", s, sc[i]);
                }
            }
            else
            {
                if (sc.Count == 1)
                {
                    s = sc[0];
                }
            }

            return s;
        }

        System.Web.UI.WebControls.Panel panelStaticData;


            /// <summary>
            /// Shows the message and sets bError. The callers return right after, and later calls
            /// to CreateChildControls stop once the label is added.
            /// </summary>
            private void ShowError(string sMsg)
            {
                errLabel.Visible = true;
                errLabel.Text = sMsg;
                bError = true;
            }
    }
}
