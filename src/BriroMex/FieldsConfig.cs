/*
 * Builds a configuration dialog in three steps: the user picks a web in a site collection, then
 * one of its visible lists, then ticks fields and copies them into an ordered selection that can
 * be reordered, removed or cleared. Changing the web or list posts back and refills the controls
 * that depend on it through the chain FillWebs, FillLists, FillListFields. Each of these clears
 * its own control first, and on an error it shows a message and returns false, which stops the
 * rest of the chain. Each field's value is its internal name, type and filterable flag joined by
 * semicolons. On the first request the selection is preloaded from the F query-string value and
 * the cascade is filled. OK and Cancel are client-side buttons that call script functions.
 */
using System;
using System.Drawing;
using System.Security.Permissions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;

using System.Xml;

namespace Lorlevo.SPS2010.WebParts.BriroMex
{
    /// <summary>
    /// This class is used by the dialog window for configuration of fields (somewhat similar to DVWP configuration)
    /// </summary>
    [ToolboxData("<{0}:FieldsConfig runat=server></{0}:FieldsConfig>")]
    public class FieldsConfig : WebControl, INamingContainer
    {
        /// <summary>
        /// Outer layout table; CreateChildControls adds every labelled row of the dialog to it.
        /// </summary>
        protected Table controlsTable;
        
        /// <summary>
        /// Site-collection URL override. The three fill methods use it when it is not blank and
        /// otherwise use the current context's site. It is rendered disabled.
        /// </summary>
        protected TextBox tbSiteCollection;
        /// <summary>
        /// Web titles, with each web's ID GUID as the value. FillLists and FillListFields parse
        /// SelectedValue with new Guid, so every item value must be a GUID string.
        /// </summary>
        protected DropDownList comboWebs;
        /// <summary>
        /// Non-hidden lists of the selected web, keyed by list ID GUID, which FillListFields uses
        /// to look the list up.
        /// </summary>
        protected DropDownList comboLists;
        protected Button btnFillWebs;

        /// <summary>
        /// Multi-select list of available fields. Each item's value is
        /// 'InternalName;Type;Filterable' as built in FillListFields.
        /// </summary>
        protected CheckBoxList cbFields;

        protected Button btnAddFields;
        /// <summary>
        /// The ordered selection. It is a radio list, so at most one item is selected at a time for
        /// Move Up, Move Down and Remove to act on.
        /// </summary>
        protected RadioButtonList cbSelectedFields;
        protected Button btnRemoveFields;
        protected Button btnClearFields;
        protected Button btnMoveUp;
        protected Button btnMoveDown;

        protected Table buttonsTable;
        protected Table okTable;
        /// <summary>
        /// Plain input buttons that run client script instead of posting back, so they have no
        /// server handlers.
        /// </summary>
        protected HtmlInputButton btnOk;
        protected HtmlInputButton btnCancel;

        /// <summary>
        /// Hidden until ShowError sets its text and makes it visible.
        /// </summary>
        protected Label errLabel;

        /// <summary>
        /// Creates and configures every child control once per instance. Fixed IDs let posted
        /// values and view state map back to the same controls. AutoPostBack on both drop-downs
        /// makes a change of selection refill the dependent controls on the server.
        /// </summary>
        public FieldsConfig()
        {
            controlsTable = new Table();
            controlsTable.Width = Unit.Percentage(99);
            controlsTable.CellPadding = 3;
            controlsTable.CellSpacing = 3;

            buttonsTable = new Table();
            buttonsTable.CellPadding = 2;
            buttonsTable.CellSpacing = 2;

            okTable = new Table();
            okTable.CellPadding = 2;
            okTable.CellSpacing = 2;

            tbSiteCollection = new TextBox();
            tbSiteCollection.ID = "tbSiteCollection";
            tbSiteCollection.Width = Unit.Pixel(200);
            tbSiteCollection.CssClass = "UserInput";

            comboWebs = new DropDownList();
            comboWebs.ID = "cbWebs";
            comboWebs.Width = Unit.Pixel(206);
            comboWebs.AutoPostBack = true;
            comboWebs.SelectedIndexChanged += new EventHandler(comboWebs_SelectedIndexChanged);
            
            comboLists = new DropDownList();
            comboLists.ID = "cbLists";
            comboLists.Width = Unit.Pixel(206);
            comboLists.AutoPostBack = true;
            comboLists.SelectedIndexChanged += new EventHandler(comboLists_SelectedIndexChanged);

            cbFields = new CheckBoxList();
            cbFields.ID = "cbFields";
            cbFields.Width = Unit.Pixel(206);

            cbSelectedFields = new RadioButtonList();
            cbSelectedFields.ID = "cbSelectedFields";
            cbSelectedFields.Width = Unit.Pixel(206);

            btnFillWebs = new Button();
            btnFillWebs.ID = "btnFillWebs";
            btnFillWebs.Text = "Fill Webs";
            btnFillWebs.CssClass = "UserButton"; 
            btnFillWebs.Click += new EventHandler(btnFillWebs_Click);                       

            btnAddFields = new Button();
            btnAddFields.ID = "btnAddFields";
            btnAddFields.Text = "Add to selected fields";
            btnAddFields.CssClass = "UserButton"; 
            btnAddFields.Click += new EventHandler(btnAddFields_Click);
            btnRemoveFields = new Button();
            btnRemoveFields.ID = "btnRemoveFields";
            btnRemoveFields.Text = "Remove";
            btnRemoveFields.CssClass = "UserButton"; 
            btnRemoveFields.Click += new EventHandler(btnRemoveFields_Click);
            btnMoveUp = new Button();
            btnMoveUp.ID = "btnMoveUp";
            btnMoveUp.Text = "Move Up";
            btnMoveUp.CssClass = "UserButton"; 
            btnMoveUp.Click += new EventHandler(btnMoveUp_Click);
            btnMoveDown = new Button();
            btnMoveDown.ID = "btnMoveDown";
            btnMoveDown.Text = "Move Down";
            btnMoveDown.CssClass = "UserButton"; 
            btnMoveDown.Click += new EventHandler(btnMoveDown_Click);
            btnClearFields = new Button();
            btnClearFields.ID = "btnClearFields";
            btnClearFields.Text = "Clear Fields";
            btnClearFields.CssClass = "UserButton"; 
            btnClearFields.Click += new EventHandler(btnClearFields_Click);

            btnOk = new HtmlInputButton();
            btnOk.ID = "btnOk";
            btnOk.Value = "OK";
            btnOk.Attributes.Add("class", "UserButton");                
            btnOk.Style.Add(HtmlTextWriterStyle.Width, "60px");
            btnOk.Attributes.Add("onclick", "wscv_ok()");
            btnCancel = new HtmlInputButton();
            btnCancel.ID = "btnCancel";
            btnCancel.Style.Add(HtmlTextWriterStyle.Width, "60px");
            btnCancel.Attributes.Add("class", "UserButton");                
            btnCancel.Value = "Cancel";
            btnCancel.Attributes.Add("onclick", "wscv_cancel()");

            errLabel = new Label();
            errLabel.ForeColor = System.Drawing.Color.Red;
        }

        private void btnClearFields_Click(object sender, System.EventArgs e)
        {
            // Only the selection is emptied; the available fields stay as they are.
            cbSelectedFields.Items.Clear();
        }

        private void btnMoveDown_Click(object sender, System.EventArgs e)
        {
            // Nothing happens on the last item or with no selection. Example: with A, B, C and B
            // selected (index 1), RemoveAt gives A, C and Insert at 2 gives A, C, B.
            if (cbSelectedFields.SelectedItem != null && cbSelectedFields.SelectedIndex < cbSelectedFields.Items.Count - 1)
            {
                int iIndex = cbSelectedFields.SelectedIndex;
                // The index and item are captured before RemoveAt. The reinserted item keeps its
                // Selected flag, so it stays selected and repeated clicks keep moving it.
                ListItem litem = cbSelectedFields.SelectedItem;
                cbSelectedFields.Items.RemoveAt(cbSelectedFields.SelectedIndex);
                cbSelectedFields.Items.Insert(iIndex + 1, litem);
            }    
        }

        private void btnMoveUp_Click(object sender, System.EventArgs e)
        {
            // Mirror of Move Down: index 0 or no selection does nothing. With A, B, C and B
            // selected at index 1, B is reinserted at 0, giving B, A, C.
            if (cbSelectedFields.SelectedItem != null && cbSelectedFields.SelectedIndex > 0)
            {
                int iIndex = cbSelectedFields.SelectedIndex;
                ListItem litem = cbSelectedFields.SelectedItem;
                cbSelectedFields.Items.RemoveAt(cbSelectedFields.SelectedIndex);
                cbSelectedFields.Items.Insert(iIndex - 1, litem);
            }    
        }

        private void btnRemoveFields_Click(object sender, System.EventArgs e)
        {
            // Removes only the single selected item; with none selected nothing changes.
            if (cbSelectedFields.SelectedItem != null)
            {
                cbSelectedFields.Items.RemoveAt(cbSelectedFields.SelectedIndex);
            }
        }

        private void btnAddFields_Click(object sender, System.EventArgs e)
        {
            // add selected fileds to selected list
            ListItem li, liSel;

            // Appends every ticked field to the end of the selection, in the order of the
            // available list. There is no duplicate check, so adding a field that is already
            // selected lists it twice.
            foreach (var oLi in cbFields.Items)
            {
                li = (ListItem)oLi;
                
                if (li.Selected)
                {
                    // A new ListItem with the same text and value keeps the two lists' items, and
                    // their selection flags, independent.
                    liSel = new ListItem( li.Text, li.Value );
                    cbSelectedFields.Items.Add(liSel);
                }
            }

            // deselect fileds in list of available fields

            foreach( var oLi in cbFields.Items )
            {
                li = (ListItem)oLi;
                // Unticking afterwards leaves the available list ready for the next pick.
                if (li.Selected) li.Selected = false;
            }
        }

        private void comboLists_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // Only the fields depend on the list, so the webs and lists are left as they are.
            FillListFields();
        }

        private void comboWebs_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // A new web invalidates both the list choices and the fields. FillListFields runs only
            // if FillLists succeeded.
            if (!FillLists()) return;
            if (!FillListFields()) return;
        }

        protected void btnFillWebs_Click(object sender, System.EventArgs e)
        {
            // Rebuilds the whole cascade from the site collection down; CreateChildControls
            // disables this button.
            if (!FillWebs()) return;
            if (!FillLists()) return;
            if (!FillListFields()) return;
        }


        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            
            // The error label is added first, so a message appears above the form. It stays hidden
            // unless a fill step fails.
            this.Controls.Add(errLabel);
            errLabel.Visible = false;

            this.Controls.Add(controlsTable);

            // Overrides the 99% width set in the constructor.
            controlsTable.Width = Unit.Percentage(90);

            // 1. Site Collection
            TableRow etr;
            etr = new TableRow();
            controlsTable.Rows.Add(etr);

            TableCell etc;
            etc = new TableCell();
            etc.Text = "Site Collection URL";
            etc.Width = Unit.Pixel(200);
            etr.Cells.Add(etc);

            etc = new TableCell();
            etr.Cells.Add(etc);

            Table etb1 = new Table();
            etb1.Attributes.Add("cellPadding", "0");
            etb1.Attributes.Add("cellSpacing", "0");
            etb1.Width = Unit.Percentage(100);

            etc.Controls.Add(etb1);


            TableRow etr1;
            etr1 = new TableRow();
            etb1.Rows.Add(etr1);
            
            TableCell etc1;
            etc1 = new TableCell();
            etr1.Controls.Add(etc1);
            etc1.ColumnSpan = 2;
            // Raw HTML in the cell text, shown above the disabled URL box.
            etc1.Text = "<span class='ms-formdescription'>Professional version only</span>";

            etr1 = new TableRow();
            etb1.Rows.Add(etr1);

            etc1 = new TableCell();
            etc1.Width = Unit.Pixel(200);
            etr1.Cells.Add(etc1);

            // The URL box and Fill Webs button are disabled. The fill methods therefore use the
            // current site collection unless the text box holds a value.
            tbSiteCollection.Enabled = false;
            tbSiteCollection.BackColor = System.Drawing.Color.LightGray;
            etc1.Controls.Add(tbSiteCollection);

            etc1 = new TableCell();
            etr1.Cells.Add(etc1);

            etc1.Controls.Add(btnFillWebs);
            btnFillWebs.Enabled = false;

            // 2. Webs

            etr = new TableRow();
            controlsTable.Rows.Add(etr);

            etc = new TableCell();
            etc.Text = "Web";
            etr.Cells.Add(etc);

            etc = new TableCell();
            etr.Cells.Add(etc);
            etc.Controls.Add(this.comboWebs);

            // 3. Lists

            etr = new TableRow();
            controlsTable.Rows.Add(etr);

            etc = new TableCell();
            etc.Text = "List";
            etr.Cells.Add(etc);

            etc = new TableCell();
            etr.Cells.Add(etc);
            etc.Controls.Add(this.comboLists);

            // 4. Fields

            etr = new TableRow();
            controlsTable.Rows.Add(etr);

            etc = new TableCell();
            etc.Text = "List Fields";
            etr.Cells.Add(etc);

            etc = new TableCell();
            etr.Cells.Add(etc);

            // A scrollable 120px box, so a long field list does not stretch the dialog.
            HtmlGenericControl divFields = new HtmlGenericControl("DIV");
            divFields.Style.Add(HtmlTextWriterStyle.Overflow, "auto");
            divFields.Style.Add(HtmlTextWriterStyle.Height, "120px");
            divFields.Style.Add("border", "solid 1px lightgray");
            etc.Controls.Add(divFields);
            divFields.Controls.Add(this.cbFields);
            

            // 5. Add button

            etr = new TableRow();
            controlsTable.Rows.Add(etr);

            etc = new TableCell();
            etc.Text = "&nbsp;";
            etr.Cells.Add(etc);

            etc = new TableCell();
            etr.Cells.Add(etc);
            etc.Controls.Add(this.btnAddFields);

            // 6. Selected Fields

            etr = new TableRow();
            controlsTable.Rows.Add(etr);

            etc = new TableCell();
            etc.Text = "Selected Fields";
            etr.Cells.Add(etc);

            etc = new TableCell();
            etr.Cells.Add(etc);

            divFields = new HtmlGenericControl("DIV");
            divFields.Style.Add(HtmlTextWriterStyle.Overflow, "auto");
            divFields.Style.Add(HtmlTextWriterStyle.Height, "120px");
            divFields.Style.Add("border", "solid 1px lightgray");
            etc.Controls.Add(divFields);
            divFields.Controls.Add(this.cbSelectedFields);


            // Preloading runs only on the first request; on postbacks the list keeps its items,
            // including the user's changes, through view state.
            if(!Page.IsPostBack)
            {
                // fill existing config from query stirng

                string s = Page.Request.QueryString["F"];
                // A missing F parameter becomes an empty string and yields no items.
                s = System.Web.HttpUtility.UrlDecode(s);
                if (s == null) s = "";
                // Records are separated by '|', and each is split at its first ';' into display
                // name and value. Example: 'Title;Title;Text;True' gives the name 'Title' and the
                // value 'Title;Text;True', the same shape FillListFields builds.
                String[] arrFields = s.Split('|');

                foreach (var sRec in arrFields)
                {
                    // Empty records, such as one after a trailing '|', and records without ';' are
                    // skipped.
                    if (sRec == "" || sRec.IndexOf(";") < 0)
                    {
                    }
                    else
                    {
                        int index = sRec.IndexOf(";");
                        string sName = sRec.Substring(0, index);
                        string sValue = sRec.Substring(index + 1);

                        // The list writes an item's text into the page as it is, so the name is
                        // HTML-encoded here.
                        ListItem litem = new ListItem(HttpUtility.HtmlEncode(sName), sValue);
                        cbSelectedFields.Items.Add(litem);
                    }
                }
            }


            // 7. Reorder and remove buttons

            etr = new TableRow();
            controlsTable.Rows.Add(etr);

            etc = new TableCell();
            etc.Text = "&nbsp;";
            etr.Cells.Add(etc);

            etc = new TableCell();
            etr.Cells.Add(etc);
            etc.Controls.Add(this.buttonsTable);

            // Move Up, Move Down, Remove and Clear sit in one row of a nested table.
            TableRow tr;
            tr = new TableRow();
            buttonsTable.Rows.Add(tr);

            TableCell tc;
            tc = new TableCell();
            tr.Cells.Add(tc);
            tc.Controls.Add(this.btnMoveUp);

            tc = new TableCell();
            tr.Cells.Add(tc);
            tc.Controls.Add(this.btnMoveDown);

            tc = new TableCell();
            tr.Cells.Add(tc);
            tc.Controls.Add(this.btnRemoveFields);

            tc = new TableCell();
            tr.Cells.Add(tc);
            tc.Controls.Add(this.btnClearFields);

            // 8. OK / Cancel

            etr = new TableRow();
            controlsTable.Rows.Add(etr);

            etc = new TableCell();
            etc.Text = "&nbsp;";
            etr.Cells.Add(etc);

            etc = new TableCell();
            etc.Attributes.Add("align", "right");
            etr.Cells.Add(etc);
            etc.Controls.Add(this.okTable);

            // OK and Cancel share one row of a right-aligned nested table.
            etr = new TableRow();
            okTable.Rows.Add(etr);

            etc = new TableCell();
            etr.Cells.Add(etc);
            etc.Controls.Add(btnOk);

            etc = new TableCell();
            etr.Cells.Add(etc);
            etc.Controls.Add(btnCancel);


            // initial fill of webs, lists and fields
            //
            if (!Page.IsPostBack)
            {
                // Each step fills from the selection the previous step left. On a freshly filled
                // drop-down that is its first item, because a DropDownList reports index 0 when
                // nothing was chosen. A failure skips the remaining steps.
                if (!FillWebs()) return;
                if (!FillLists()) return;
                if (!FillListFields()) return;
            }
        }

        /// <summary>
        /// Each call replaces the label text, so only the latest message shows.
        /// </summary>
        private void ShowError(string sError)
        {
            errLabel.Visible = true;
            errLabel.Text = sError;
        }

        private void WriteToLog(string sInfo)
        {
        }


        private bool FillWebs()
        {
            string sSiteURL = "";

            // A non-blank URL box takes precedence over the current site collection; the untrimmed
            // text is used as the URL.
            if (tbSiteCollection.Text.Trim() != "")
            {
                sSiteURL = tbSiteCollection.Text;
                WriteToLog("FillWebs: current site from user settings: " + sSiteURL);
            }
            else
            {
                sSiteURL = SPContext.Current.Site.Url ;
                WriteToLog("FillWebs: current site from context: " + sSiteURL);
            }


            bool bResult = true;
            // Cleared before the try, so a failure leaves the web drop-down empty.
            comboWebs.Items.Clear();


            {

                // iCount records how far the code got, so the catch can say which step failed: 0
                // while opening the site collection, 1 while reaching the root web, 2 while
                // walking sub-webs.
                int iCount = 0;
                
                try
                {
                    using (SPSite siteCollection = new SPSite(sSiteURL))
                    {
                        iCount = 1;
                        using (SPWeb web = siteCollection.RootWeb)
                        {
                            iCount = 2;
                            WriteToLog("Fill Webs - start. Root URL: " + web.Url);

                            // The root web comes first, followed by its descendants from
                            // FillSubWebs.
                            ListItem lt = new ListItem(web.Title, web.ID.ToString());
                            comboWebs.Items.Add(lt);
                            WriteToLog("Before fill sub webs");
                            FillSubWebs( web );
                            WriteToLog("After fill sub webs");
                        }
                    }
                }
                catch
                {
                    switch (iCount)
                    {
                        case 0:
                            ShowError("Command 'new SPSite(" + sSiteURL + ")' failed. Check site-collection URL and your permissions");
                            break;
                        case 1:
                            ShowError("Acceess to Root Web denied. Check your permissions");
                            break;
                        case 2:
                            ShowError("Acceess to one of sub-webs denied. Check your permissions");
                            break;
                    }

                    // Any failure returns false, which stops the caller's cascade.
                    bResult = false;
                }

            }


            return bResult ;
        }
        
        private bool FillLists()
        {
            // Cleared first, so an earlier web's lists never remain. With no web selected it
            // returns true with the list empty, and FillListFields then stops early as well.
            comboLists.Items.Clear();

            if (comboWebs.SelectedItem == null) return true;

            string sSiteURL = "";

            if (tbSiteCollection.Text.Trim() != "") sSiteURL = tbSiteCollection.Text ;
            else sSiteURL = SPContext.Current.Site.Url ;

            {
            
                try
                {
                    using (SPSite siteCollection = new SPSite(sSiteURL))
                    {
                        // new Guid throws on a value that is not a GUID, and the catch reports
                        // that like any other error.
                        using (SPWeb web = siteCollection.OpenWeb(new Guid(this.comboWebs.SelectedValue)))
                        {
                            foreach (SPList List in web.Lists)
                            {
                                // Hidden lists and libraries are left out of the drop-down.
                                if (List.Hidden) // skip hidden lists / libraries
                                {
                                }
                                else
                                {
                                    ListItem item = new ListItem(List.Title, List.ID.ToString());

                                    comboLists.Items.Add(item);
                                }
                            }
                        }
                    }
                }
                catch (Exception err)
                {
                    ShowError(err.Message);
                    return false;
                }
            }


            return true;
        }

        private bool FillListFields()
        {
            cbFields.Items.Clear();

            // With no web or no list selected, the field list stays empty and the method counts it
            // as success.
            if (comboWebs.SelectedItem == null) return true;
            if (comboLists.SelectedItem == null) return true;

            string sSiteURL = "";

            if (tbSiteCollection.Text.Trim() != "") sSiteURL = tbSiteCollection.Text ;
            else sSiteURL = SPContext.Current.Site.Url;

            {
            
                try
                {
                    using (SPSite siteCollection = new SPSite(sSiteURL))
                    {
                        using (SPWeb web = siteCollection.OpenWeb(new Guid(this.comboWebs.SelectedValue)))
                        {
                            SPList list = web.Lists[new Guid(this.comboLists.SelectedValue)];

                            // FileLeafRef is always kept. Other fields are kept only if they are
                            // not hidden and are either indexable or shown in the edit form.
                            foreach (SPField fld in list.Fields)
                            {
                                // skip hidden fields

                                if (fld.InternalName != "FileLeafRef" && (fld.Hidden || (!fld.Indexable && !fld.CanBeDisplayedInEditForm)))
                                {
                                }
                                else
                                {
                                    string sType = fld.TypeAsString;

                                    // For date fields, the Format attribute from the field schema
                                    // replaces the type when present. For example, a field with
                                    // Format='DateOnly' is stored as 'DateOnly' instead of
                                    // 'DateTime'.
                                    if (sType.ToLower() == "datetime")
                                    {
                                        XmlDocument doc = new XmlDocument();
                                        doc.LoadXml(fld.SchemaXml);

                                        if (doc.SelectSingleNode("Field").Attributes["Format"] != null)
                                            sType = doc.SelectSingleNode("Field").Attributes["Format"].InnerText;
                                    }

                                    // Example: a filterable Choice field with internal name Status
                                    // gives 'Status;Choice;True'. bool.ToString supplies 'True' or
                                    // 'False'.
                                    string sValue = fld.InternalName + ";" + sType + ";" + fld.Filterable.ToString();
                                    ListItem item = new ListItem(fld.Title, sValue);
                                    cbFields.Items.Add(item);
                                }
                            }
                        }
                    }
                }
                catch (Exception err)
                {
                    // The exception's message is shown and the method returns false.
                    ShowError(err.Message);
                    return false;
                }
            }


            return true;
        }

        /// <summary>
        /// Adds every sub-web the current user can reach, depth first. Each web is followed by all
        /// of its descendants before its next sibling, so the drop-down lists the tree in
        /// pre-order.
        /// </summary>
        private void FillSubWebs(SPWeb wb)
        {
            WriteToLog("FillSubWebs Start. URL: " + wb.Url);

            foreach (SPWeb web in wb.GetSubwebsForCurrentUser())
            {
                // An error on one sub-web is logged and skipped, so its siblings are still added.
                // The finally block disposes each web the enumeration opened.
                try
                {
                    WriteToLog("FillSubWebs before add item");
                    ListItem l = new ListItem(web.Title, web.ID.ToString());
                    comboWebs.Items.Add(l);
                    WriteToLog("FillSubWebs after add item");
                    FillSubWebs(web);
                }
                catch (Exception err)
                {
                    WriteToLog("FillSubWebs Error. URL: " + wb.Url + " Error: " + err.Message);
                }
                finally
                {
                    web.Dispose();
                }
            }

            WriteToLog("FillSubWebs End. URL: " + wb.Url);
        }
    }
}
