/*
 * A SharePoint web control that lets a user pick a web and a list in a site collection, build
 * filter conditions on that list's fields through a QueryCondition child control, and fold those
 * conditions into a CAML Where clause. Webs, lists and fields are read under elevated privileges,
 * but each entry is checked against the effective permissions of the login captured beforehand.
 * Conditions are kept as items of a radio button list, each holding HTML-encoded display text and
 * a CAML fragment as its value. CreateQuery turns them into nested elements and writes the result
 * and a text form of the conditions into two hidden inputs. The three combos depend on each other
 * in the order web, list, fields, so every handler refills them in that order and stops when a
 * stage fails.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Collections.Generic;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace Lorlevo.SPS2010.WebParts.BriroMex
{
    [ToolboxData("<{0}:QueryBuilder runat=server></{0}:QueryBuilder>")]
    public class QueryBuilder : WebControl, INamingContainer
    {
        /// <summary>
        /// controlsTable holds the whole form; buttonsTable and okTable are nested inside its cells
        /// by CreateChildControls.
        /// </summary>
        protected Table controlsTable;
        protected Table buttonsTable;
        protected Table okTable;
        protected TextBox tbSiteCollection;
        protected DropDownList comboWebs;
        protected DropDownList comboLists;
        protected Button btnFillWebs;
        protected Button btnAddCondition;
        protected Button btnRemoveCondition;
        protected Button btnClearConditions;
        protected HtmlInputButton btnOk;
        protected HtmlInputButton btnCancel;
        /// <summary>
        /// Holds the normalized CAML Where clause built by CreateQuery, or an empty string when
        /// there are no conditions.
        /// </summary>
        protected HtmlInputHidden tbQuery;
        /// <summary>
        /// Holds the conditions as text^value pairs joined by '~', which is the same format
        /// CreateChildControls reads back from the Q query string.
        /// </summary>
        protected HtmlInputHidden tbQueryHelper;

        protected Label errLabel;
        protected Label errLabelCondition;
        protected Label debugLabel;
        /// <summary>
        /// Builds a single condition; GetCondition returns display text and CAML joined by '|', and
        /// the control asks through OnQueryState whether it is building the first row.
        /// </summary>
        protected QueryCondition qCond;
        /// <summary>
        /// Shows the same CAML as tbQuery but stays hidden.
        /// </summary>
        protected TextBox tempBox = new TextBox();
        /// <summary>
        /// Order matters: the Value of item 0 is the innermost CAML, and the Text of every later
        /// item begins with the joining element name before its first space.
        /// </summary>
        protected RadioButtonList rblConditions;

        /// <summary>
        /// Fixed IDs keep the names of child controls stable across requests, so posted values and
        /// view state map back to the same controls.
        /// </summary>
        public QueryBuilder()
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

            tbQuery = new HtmlInputHidden();
            tbQuery.ID = "tbQuery";

            tbQueryHelper = new HtmlInputHidden();
            tbQueryHelper.ID = "tbQueryHelper";

            tbSiteCollection = new TextBox();
            tbSiteCollection.ID = "tbSiteCollection";
            tbSiteCollection.Width = Unit.Pixel(200);
            tbSiteCollection.CssClass = "UserInput";

            comboWebs = new DropDownList();
            comboWebs.ID = "cbWebs";
            comboWebs.Width = Unit.Pixel(206);
            // AutoPostBack makes a new web choice post back at once, so the list and field combos
            // are rebuilt for that web.
            comboWebs.AutoPostBack = true;
            comboWebs.SelectedIndexChanged += new EventHandler(comboWebs_SelectedIndexChanged);

            comboLists = new DropDownList();
            comboLists.ID = "cbLists";
            comboLists.Width = Unit.Pixel(206);
            comboLists.AutoPostBack = true;
            comboLists.SelectedIndexChanged += new EventHandler(comboLists_SelectedIndexChanged);

            qCond = new QueryCondition();
            qCond.Width = Unit.Percentage(100);
            qCond.OnQueryState += new QueryStateEvent(qCond_OnQueryState);

            rblConditions = new RadioButtonList();
            rblConditions.ID = "cbSelectedFields";
            rblConditions.Width = Unit.Pixel(400);

            btnFillWebs = new Button();
            btnFillWebs.ID = "btnFillWebs";
            btnFillWebs.Text = "Fill Webs";
            btnFillWebs.CssClass = "UserButton";
            btnFillWebs.Click += new EventHandler(btnFillWebs_Click);

            btnAddCondition = new Button();
            btnAddCondition.ID = "btnAddCondition";
            btnAddCondition.Text = "Add to query";
            btnAddCondition.CssClass = "UserButton";
            btnAddCondition.Click += new EventHandler(btnAddCondition_Click);

            btnRemoveCondition = new Button();
            btnRemoveCondition.ID = "btnRemoveFields";
            btnRemoveCondition.Text = "Remove selected";
            btnRemoveCondition.CssClass = "UserButton";
            btnRemoveCondition.Click += new EventHandler(btnRemoveCondition_Click);

            btnClearConditions = new Button();
            btnClearConditions.ID = "btnClearFields";
            btnClearConditions.Text = "Clear Query";
            btnClearConditions.CssClass = "UserButton";
            btnClearConditions.Click += new EventHandler(btnClearConditions_Click);

            btnOk = new HtmlInputButton();
            btnOk.ID = "btnOk";
            btnOk.Value = "OK";
            btnOk.Attributes.Add("class", "UserButton");
            btnOk.Style.Add(HtmlTextWriterStyle.Width, "60px");
            // OK and Cancel are plain HTML input buttons that only run the client functions
            // wscv_ok and wscv_cancel; they are not server buttons and raise no server events.
            btnOk.Attributes.Add("onclick", "wscv_ok()");

            btnCancel = new HtmlInputButton();
            btnCancel.ID = "btnCancel";
            btnCancel.Style.Add(HtmlTextWriterStyle.Width, "60px");
            btnCancel.Attributes.Add("class", "UserButton");
            btnCancel.Value = "Cancel";
            btnCancel.Attributes.Add("onclick", "wscv_cancel()");

            errLabel = new Label();
            errLabel.ForeColor = System.Drawing.Color.Red;

            errLabelCondition = new Label();
            errLabelCondition.ForeColor = System.Drawing.Color.Red;

            debugLabel = new Label();
            // Hidden; it receives the encoded CAML of the last added condition.
            debugLabel.Visible = false;
        }

        /// <summary>
        /// A new condition is the first row only while the list is empty; the first row has no
        /// joining element word in front of its text.
        /// </summary>
        void qCond_OnQueryState(object sender, QueryState arg)
        {
            arg.FirstQueryRow = (rblConditions.Items.Count == 0);
        }

        void btnClearConditions_Click(object sender, EventArgs e)
        {
            rblConditions.Items.Clear();
            CreateQuery();
        }

        /// <summary>
        /// Removes the selected condition and keeps the rule that item 0 has no leading operator
        /// word.
        /// </summary>
        void btnRemoveCondition_Click(object sender, EventArgs e)
        {
            if (rblConditions.SelectedIndex >= 0)
            {
                // When the first item is removed and another follows, the second becomes first, so
                // its text loses everything up to and including the first space, e.g. "Or Title =
                // b" becomes "Title = b"; if the text has no space, IndexOf gives -1 and
                // Substring(0) leaves it unchanged.
                if (rblConditions.SelectedIndex == 0)
                {
                    if (rblConditions.Items.Count > 1)
                    {
                        ListItem li = rblConditions.Items[1];
                        int iSpacePos = li.Text.IndexOf(' ');
                        li.Text = li.Text.Substring(iSpacePos + 1);
                    }
                }
                rblConditions.Items.Remove(rblConditions.SelectedItem);
            }
            // Runs even when nothing was selected, so the hidden fields are rebuilt from the
            // current items every time.
            CreateQuery();
        }

        void btnAddCondition_Click(object sender, EventArgs e)
        {
            // A non-empty ErrorInfo after GetCondition means the condition is invalid; it is shown
            // and nothing is added.
            string sCondition = qCond.GetCondition();
            if (qCond.ErrorInfo != "")
            {
                errLabelCondition.Text = qCond.ErrorInfo;
                errLabelCondition.Visible = true;
            }
            else
            {
                errLabelCondition.Visible = false;
                // Part 0 is the display text and part 1 the CAML fragment.
                string[] sVal = sCondition.Split('|');

                // The list writes an item's text into the page as it is, so the text is kept
                // HTML-encoded; CreateQuery decodes it for the helper string.
                ListItem li = new ListItem(HttpUtility.HtmlEncode(sVal[0]), sVal[1]);

                rblConditions.Items.Add(li);

                debugLabel.Text = HttpUtility.HtmlEncode(rblConditions.Items[rblConditions.Items.Count - 1].Value);
            }
            // Called in both branches, so qCond can update its And/Or choice after every add
            // attempt.
            qCond.SetAndOrVisible();
            CreateQuery();
        }

        void comboLists_SelectedIndexChanged(object sender, EventArgs e)
        {
            FillListFields();
        }

        /// <summary>
        /// Lists are refilled for the newly selected web, and fields only when that worked; the
        /// result of FillListFields is ignored.
        /// </summary>
        void comboWebs_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!FillLists()) return;
            if (!FillListFields()) { }
        }

        /// <summary>
        /// Each stage reads the selection the previous stage left in its combo, so the order webs,
        /// lists, fields must be kept.
        /// </summary>
        protected void btnFillWebs_Click(object sender, EventArgs e)
        {
            if (!FillWebs()) return;
            if (!FillLists()) return;
            if (!FillListFields()) { }
        }

        /// <summary>
        /// Builds the layout on every request; on the first request it also fills the combos and
        /// restores conditions from the Q query string.
        /// </summary>
        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            tempBox.TextMode = TextBoxMode.MultiLine;
            tempBox.Width = Unit.Pixel(350);
            tempBox.Height = Unit.Pixel(150);
            tempBox.Visible = false;
            Controls.Add(tempBox);

            Controls.Add(tbQuery);
            Controls.Add(tbQueryHelper);

            Controls.Add(errLabel);
            errLabel.Visible = false;
            
            Controls.Add(controlsTable);
            controlsTable.Width = Unit.Percentage(90);


            TableRow r = new TableRow();
            controlsTable.Rows.Add(r);

            TableCell tCell = new TableCell();
            tCell.Text = "Site Collection URL";
            tCell.Width = Unit.Pixel(200);
            r.Cells.Add(tCell);
            TableCell tCell2 = new TableCell();
            r.Cells.Add(tCell2);

            Table tbl = new Table();
            tbl.Attributes.Add("cellPadding", "0");
            tbl.Attributes.Add("cellSpacing", "0");
            tbl.Width = Unit.Percentage(100);
            tCell2.Controls.Add(tbl);

            r = new TableRow();
            tbl.Rows.Add(r);

            tCell2 = new TableCell();
            r.Controls.Add(tCell2);
            tCell2.ColumnSpan = 2;
            tCell2.Text = "<span class='ms-formdescription'>Profession version only</span>";

            r = new TableRow();
            tbl.Rows.Add(r);

            tCell2 = new TableCell();
            tCell2.Width = Unit.Pixel(200);
            r.Cells.Add(tCell2);
            tCell2.Controls.Add(tbSiteCollection);
            // A disabled input is not posted by the browser, so the Fill methods fall back to the
            // current site's URL unless code sets this text.
            tbSiteCollection.Enabled = false;
            tbSiteCollection.BackColor = System.Drawing.Color.LightGray;

            tCell2 = new TableCell();
            r.Cells.Add(tCell2);
            tCell2.Controls.Add(btnFillWebs);
            btnFillWebs.Enabled = false;

            r = new TableRow();
            controlsTable.Rows.Add(r);

            tCell = new TableCell();
            tCell.Text = "Web";
            r.Cells.Add(tCell);
            tCell2 = new TableCell();
            r.Cells.Add(tCell2);
            tCell2.Controls.Add(comboWebs);

            r = new TableRow();
            controlsTable.Rows.Add(r);

            tCell = new TableCell();
            tCell.Text = "List";
            r.Cells.Add(tCell);
            tCell2 = new TableCell();
            r.Cells.Add(tCell2);
            tCell2.Controls.Add(comboLists);

            r = new TableRow();
            controlsTable.Rows.Add(r);

            tCell2 = new TableCell();
            tCell2.ColumnSpan = 2;
            r.Cells.Add(tCell2);
            tCell2.Controls.Add(qCond);

            r = new TableRow();
            controlsTable.Rows.Add(r);

            tCell = new TableCell();
            tCell.Text = "&nbsp;";
            r.Cells.Add(tCell);
            tCell2 = new TableCell();
            r.Cells.Add(tCell2);
            tCell2.Controls.Add(errLabelCondition);
            errLabelCondition.Visible = false;

            r = new TableRow();
            controlsTable.Rows.Add(r);

            tCell2 = new TableCell();
            tCell2.Style.Add(HtmlTextWriterStyle.TextAlign, "center");
            r.Cells.Add(tCell2);
            tCell2.ColumnSpan = 2;
            tCell2.Controls.Add(buttonsTable);

            r = new TableRow();
            buttonsTable.Rows.Add(r);
            tCell2 = new TableCell();
            r.Cells.Add(tCell2);
            tCell2.Controls.Add(btnAddCondition);

            tCell2 = new TableCell();
            r.Cells.Add(tCell2);
            tCell2.Controls.Add(btnRemoveCondition);

            tCell2 = new TableCell();
            r.Cells.Add(tCell2);
            tCell2.Controls.Add(btnClearConditions);

            r = new TableRow();
            controlsTable.Rows.Add(r);
            tCell2 = new TableCell();
            r.Cells.Add(tCell2);
            tCell2.ColumnSpan = 2;

            HtmlGenericControl dv = new HtmlGenericControl("DIV");
            dv.Style.Add(HtmlTextWriterStyle.Overflow, "auto");
            dv.Style.Add(HtmlTextWriterStyle.Height, "200px");
            dv.Style.Add("border", "solid 1px lightgray");
            tCell2.Controls.Add(dv);
            dv.Controls.Add(rblConditions);

            r = new TableRow();
            controlsTable.Rows.Add(r);

            tCell = new TableCell();
            tCell.Text = "&nbsp;";
            r.Cells.Add(tCell);
            tCell2 = new TableCell();
            r.Cells.Add(tCell2);
            tCell2.Controls.Add(debugLabel);

            r = new TableRow();
            controlsTable.Rows.Add(r);

            tCell = new TableCell();
            tCell.Text = "&nbsp;";
            r.Cells.Add(tCell);
            tCell2 = new TableCell();
            tCell2.Attributes.Add("align", "right");
            r.Cells.Add(tCell2);
            tCell2.Controls.Add(okTable);

            r = new TableRow();
            okTable.Rows.Add(r);

            tCell2 = new TableCell();
            r.Cells.Add(tCell2);
            tCell2.Controls.Add(btnOk);

            tCell2 = new TableCell();
            r.Cells.Add(tCell2);
            tCell2.Controls.Add(btnCancel);

            // Webs and lists are filled only on the first request; on postbacks the combos keep
            // their items from view state, and the change handlers refill them.
            if (!Page.IsPostBack)
            {
                // If either fill fails, the method returns here, so the Q conditions are not
                // restored and the field combo is not filled.
                if (!FillWebs()) return;
                if (!FillLists()) return;

                if (this.Page.Request.QueryString["Q"] != null && this.Page.Request.QueryString["Q"] != "")
                {
                    string sConditions = this.Page.Request.QueryString["Q"];
                    // Q uses the tbQueryHelper format: "A^x~Or B^y" gives two items, text "A" with
                    // value x and text "Or B" with value y; a part with no '^' is skipped.
                    string[] ssConditions = sConditions.Split('~');
                    foreach (string sCondition in ssConditions)
                    {
                        string[] sTmp = sCondition.Split('^');
                        if (sTmp.Length < 2) continue;
                        // Text is encoded the same way btnAddCondition encodes it, and CreateQuery
                        // decodes it again when it writes the helper string.
                        ListItem li = new ListItem(HttpUtility.HtmlEncode(sTmp[0]), sTmp[1]);
                        rblConditions.Items.Add(li);
                    }
                    CreateQuery();
                }
            }
            // The field combo is rebuilt on every request from the current web and list selection;
            // the result is ignored.
            if (!FillListFields()) { }
        }

        private void ShowError(string sError)
        {
            errLabel.Visible = true;
            errLabel.Text = sError;
        }

        /// <summary>
        /// Read from the request context before any elevated block, because code inside
        /// RunWithElevatedPrivileges runs under another account; null for an anonymous request.
        /// </summary>
        internal static string CurrentLogin()
        {
            SPUser user = SPContext.Current.Web.CurrentUser;
            return user != null ? user.LoginName : null;
        }

        /// <summary>
        /// True only when every bit of perm is present in the user's effective permissions on obj;
        /// a null or empty login always gives false.
        /// </summary>
        internal static bool UserCan(SPSecurableObject obj, string sLogin, SPBasePermissions perm)
        {
            if (string.IsNullOrEmpty(sLogin)) return false;
            return (obj.GetUserEffectivePermissions(sLogin) & perm) == perm;
        }

        /// <summary>
        /// Parses and re-serializes the clause with XElement, which indents it; it throws if the
        /// joined fragments are not well-formed XML.
        /// </summary>
        private string XMLNormalize(string sXML)
        {
            return System.Xml.Linq.XElement.Parse(sXML).ToString();

        }

        /// <summary>
        /// Rebuilds both hidden fields and the hidden text box from rblConditions, so it must run
        /// after every change to the condition list.
        /// </summary>
        private void CreateQuery()
        {
            // Создаём запрос
            if (rblConditions.Items.Count == 0) // если нет параметров
            {
                tempBox.Text = "";
                tbQuery.Value = "";
                tbQueryHelper.Value = "";
            }
            else
            {
                string sCAML = "";
                string sHelper = ""; //111^111.1^112^111.2^111^111.3
                // Conditions nest from left to right: for items A, "And X" with value B, and "Or
                // Y" with value C, the clause becomes <Or><And>AB</And>C</Or>, so each later
                // operator wraps everything before it.
                for (int i = 0; i < rblConditions.Items.Count; i++)
                {
                    if (sHelper != "")
                        sHelper += "~";
                    // The helper string holds decoded text, which matches what CreateChildControls
                    // expects from the Q query string.
                    sHelper += HttpUtility.HtmlDecode(rblConditions.Items[i].Text) + "^" + rblConditions.Items[i].Value;
                    if (i == 0)
                    {
                        sCAML = rblConditions.Items[i].Value;
                        continue;
                    }
                    // The first word of an item after the first becomes the element name, so such
                    // text must contain a space.
                    int ind = rblConditions.Items[i].Text.IndexOf(' ');
                    string sTmp = rblConditions.Items[i].Text.Substring(0, ind);
                    sCAML = @"<" + sTmp + ">"
                        + sCAML + rblConditions.Items[i].Value
                        + "</" + sTmp + ">";
                }
                #region Нормализация XML
                sCAML = XMLNormalize("<Where>" + sCAML + "</Where>");
                #endregion

                tempBox.Text = sCAML;
                tbQuery.Value = sCAML;
                tbQueryHelper.Value = sHelper;
            }
        }

        /// <summary>
        /// Fills the web combo with the root web and every sub-web the current login may view, and
        /// points qCond at the site and the root web.
        /// </summary>
        private bool FillWebs()
        {
            string sSiteURL = "";
            if (tbSiteCollection.Text.Trim() != "")
                sSiteURL = tbSiteCollection.Text;
            else
                sSiteURL = SPContext.Current.Site.Url;

            // The delegate runs synchronously, so bResult and the combo changes made inside it are
            // in place when the method returns.
            bool bResult = true;
            qCond.SiteURL = sSiteURL;
            comboWebs.Items.Clear();
            string sLogin = CurrentLogin();

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // Records how far the elevated code got, to choose the error message: 0 while
                // opening the site, 1 while checking the root web, 2 while adding sub-webs.
                int iFlag = 0;
                try
                {
                    using (SPSite site = new SPSite(sSiteURL))
                    {
                        iFlag = 1;
                        //Получаем root web
                        using (SPWeb rootWeb = site.RootWeb)
                        {
                            if (!UserCan(rootWeb, sLogin, SPBasePermissions.ViewPages))
                                throw new UnauthorizedAccessException();
                            iFlag = 2;
                            // Each item's value is the web ID as a string; FillLists and
                            // FillListFields parse it back with new Guid.
                            ListItem li = new ListItem(rootWeb.Title, rootWeb.ID.ToString());
                            qCond.WebID = rootWeb.ID;
                            comboWebs.Items.Add(li);

                            FillSubWebs(rootWeb, sLogin);
                        }
                    }
                }
                catch
                {
                    switch (iFlag)
                    {
                        case 0:
                            ShowError("Command 'new SPSite("
                                + sSiteURL
                                + ")' failed. Check site-collection URL and your permissions");
                            break;
                        case 1:
                            ShowError("Acceess to Root Web denied. Check your permissions");
                            break;
                        case 2:
                            ShowError("Acceess to one of sub-webs denied. Check your permissions");
                            break;
                    }
                    bResult = false;
                }
            });
            return bResult;
        }


        /// <summary>
        /// Fills the list combo with the visible lists of the selected web that the login may read;
        /// with no web selected it returns true with an empty combo.
        /// </summary>
        private bool FillLists()
        {
            comboLists.Items.Clear();
            if (comboWebs.SelectedItem == null) return true;
            string sSiteURL = "";
            if (tbSiteCollection.Text.Trim() != "")
                sSiteURL = tbSiteCollection.Text;
            else
                sSiteURL = SPContext.Current.Site.Url;

            qCond.WebID = new Guid(comboWebs.SelectedValue);
            string sLogin = CurrentLogin();
            bool bResult = true;

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                try
                {
                    using (SPSite site = new SPSite(sSiteURL))
                    using (SPWeb rootWeb = site.OpenWeb(new Guid(comboWebs.SelectedValue)))
                    {
                        // This return leaves only the delegate: without ViewPages on the web the
                        // combo stays empty and the method still returns true.
                        if (!UserCan(rootWeb, sLogin, SPBasePermissions.ViewPages)) return;
                        {
                            foreach (SPList list in rootWeb.Lists)
                            {
                                if (list.Hidden == true) continue;
                                if (!UserCan(list, sLogin, SPBasePermissions.ViewListItems)) continue;
                                ListItem li = new ListItem(list.Title, list.ID.ToString());
                                comboLists.Items.Add(li);
                            }
                        }
                    }
                }
                catch (Exception err)
                {
                    ShowError(err.Message);
                    bResult = false;
                }
            });
            // A refilled drop-down with no explicit selection selects its first item, so qCond is
            // pointed at that same list.
            if (comboLists.Items.Count > 0)
                qCond.ListID = new Guid(comboLists.Items[0].Value);
            return bResult;
        }


        /// <summary>
        /// Resets qCond and fills its field combo with the fields of the selected list, after a
        /// placeholder item at index 0.
        /// </summary>
        private bool FillListFields()
        {
            qCond.Reset();
            if (comboWebs.SelectedItem == null) return true;
            if (comboLists.SelectedItem == null) return true;
            
            string sSiteURL = "";
            if (tbSiteCollection.Text.Trim() != "")
                sSiteURL = tbSiteCollection.Text;
            else
                sSiteURL = SPContext.Current.Site.Url;

            qCond.cbFields.Items.Add("-- Select field --");
            qCond.SiteURL = sSiteURL;
            qCond.WebID = new Guid(comboWebs.SelectedValue);
            qCond.ListID = new Guid(comboLists.SelectedValue);
            string sLogin = CurrentLogin();
            bool bResult = true;

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                try
                {
                    using (SPSite site = new SPSite(sSiteURL))
                    using (SPWeb rootWeb = site.OpenWeb(new Guid(comboWebs.SelectedValue)))
                    {
                        {
                            // The Guid indexer throws for an unknown list ID; the catch then shows
                            // the message and returns false.
                            SPList list = rootWeb.Lists[new Guid(comboLists.SelectedValue)];
                            // Without ViewListItems only the placeholder item remains and the
                            // method still returns true.
                            if (!UserCan(list, sLogin, SPBasePermissions.ViewListItems)) return;
                            foreach (SPField field in list.Fields)
                            {
                                // Hidden fields, and fields that are neither indexable nor shown
                                // in the edit form, are skipped; FileLeafRef is always kept.
                                if ((field.Hidden || (!field.Indexable && !field.CanBeDisplayedInEditForm)) && field.InternalName != "FileLeafRef") continue;

                                string fieldType = field.TypeAsString;
                                // For date fields the Format attribute of the field schema
                                // replaces the type name, so qCond can tell a date-only field from
                                // a date-and-time one.
                                if (fieldType.ToLower() == "datetime")
                                {
                                    System.Xml.XmlDocument xD = new System.Xml.XmlDocument();
                                    xD.LoadXml(field.SchemaXml);
                                    if (xD.SelectSingleNode("Field").Attributes["Format"] != null)
                                        fieldType = xD.SelectSingleNode("Field").Attributes["Format"].InnerText;
                                }
                                // The value has three parts joined by ';', e.g.
                                // "Created;DateTime;True" for internal name, type or format, and
                                // whether the field can be filtered.
                                string sValue = field.InternalName + ";" + fieldType + ";" + field.Filterable.ToString();
                                ListItem li = new ListItem(field.Title, sValue);
                                qCond.cbFields.Items.Add(li);
                            }
                        }
                    }
                }
                catch (Exception err)
                {
                    ShowError(err.Message);
                    bResult = false;
                }
            });
            return bResult;
        }

        /// <summary>
        /// Walks the web tree depth first; a web the login cannot view is left out, but its
        /// children are still searched and may be added.
        /// </summary>
        private void FillSubWebs(SPWeb wb, string sLogin)
        {
            foreach (SPWeb web in wb.Webs)
            {
                try
                {
                    if (UserCan(web, sLogin, SPBasePermissions.ViewPages))
                    {
                        ListItem li = new ListItem(web.Title, web.ID.ToString());
                        comboWebs.Items.Add(li);
                    }
                    FillSubWebs(web, sLogin);
                }
                finally
                {
                    // Each SPWeb from the enumeration is disposed even when a child throws; the
                    // exception then reaches FillWebs, whose catch reports it with iFlag 2.
                    web.Dispose();
                }
            }
        }
    }
}
