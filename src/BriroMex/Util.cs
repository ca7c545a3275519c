/*
 * Builds a display table for search hits that point to SharePoint list items. GetData takes source
 * rows carrying WebId, ListId and ID, opens each item under elevated rights, checks that the
 * current user may view it, and writes two columns per requested field. One column holds display
 * text or HTML, and one with a "_plain" suffix holds a typed or plain-text value. The login and UI
 * culture are captured first, then the schema is built, then rows are filled in source order. A
 * failure inside a row drops that row or blanks one cell.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using System.Data;
using System.Threading;
using System.Web;

namespace Lorlevo.SPS2010.WebParts.BriroMex
{
    public static class Util
    {
        /// <summary>
        /// Returns a new table whose rows follow the order of dtSource, minus rows that fail and
        /// rows the user may not view. dtSource must hold WebId and ListId as GUID strings and ID
        /// as an integer string. webURL names the site collection opened for every row, so a row
        /// whose WebId cannot be opened in it is dropped.
        /// </summary>
        public static DataTable GetData(string webURL, DataTable dtSource, List<FieldInfo> columns, wsrSearchScope searchScope, bool PictDescAsLink)
        {
            // The UI culture and the current user's login come from the page's web and are read
            // before the elevated block, because the block opens its own site objects.
            Thread.CurrentThread.CurrentUICulture = SPContext.Current.Web.Locale;
            // Passed to UserCan for every item, so the permission check is made for the requesting
            // user and not for the elevated account.
            string sLogin = QueryBuilder.CurrentLogin();
            // Replaced by the filled table at the end of the elevated block.
            DataTable resultTable = new DataTable();
            // Everything inside runs with elevated rights. The SPSite is created here so it
            // carries them; each item is shown only when the current user may view it.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // The site is disposed after all rows are processed; each web opened from it is
                // disposed per row.
                using (SPSite site = new SPSite(webURL))
                {
                    DataTable dt = new DataTable();
                    // Each FieldInfo yields two columns: the display column, added without a type
                    // and so holding strings, and the "_plain" column, whose type follows
                    // FieldType. For example, "Currency" is lowered to "currency" and gives
                    // double, while "URL" or an empty FieldType gives string.
                    for (int i = 0; i < columns.Count; i++ )
                    {
                        // Contains guards against a FieldInnerName listed twice. A repeated name
                        // keeps the "_plain" type chosen for its first occurrence.
                        if (!dt.Columns.Contains(columns[i].FieldInnerName))
                            dt.Columns.Add(columns[i].FieldInnerName);
                        Type colType = typeof(string);
                        if (!string.IsNullOrEmpty(columns[i].FieldType))
                            switch (columns[i].FieldType.ToLower())
                            {
                                case "number":
                                    colType = typeof(double);
                                    break;
                                case "currency":
                                    colType = typeof(double);
                                    break;
                                case "datetime":
                                    colType = typeof(DateTime);
                                    break;
                                case "dateonly":
                                    colType = typeof(DateTime);
                                    break;
                                default:
                                    break;
                            }
                        if (!dt.Columns.Contains(columns[i].FieldInnerName+"_plain"))
                            dt.Columns.Add(columns[i].FieldInnerName + "_plain", colType);
                    }
                    foreach (DataRow row in dtSource.Rows)
                    {
                        // Any failure for a source row drops that whole row without a trace. This
                        // covers a bad WebId or ListId, a deleted web or list, or a missing item
                        // ID. An item that the current user may not view is dropped the same way.
                        // The row is only added at the end of this block.
                        try
                        {
                            // The row is built off the table and joins dt only once every column
                            // has been tried.
                            DataRow rb = dt.NewRow();
                            Guid webid = new Guid(row["WebId"].ToString());
                            using (SPWeb web = site.OpenWeb(webid))
                            {
                                SPList list = web.Lists[new Guid(row["ListId"].ToString())];
                                SPListItem item = list.GetItemById((int.Parse(row["ID"].ToString())));
                                // continue skips the Rows.Add below, and the using block still
                                // disposes the web.
                                if (!QueryBuilder.UserCan(item, sLogin, SPBasePermissions.ViewListItems))
                                    continue;
                                for (int i = 0; i < columns.Count; i++)
                                {
                                    // A failure in one cell sets the display cell to "" and keeps
                                    // the row. A "_plain" value already written for that cell
                                    // stays.
                                    try
                                    {
                                        // Branches are tested in order and the first match wins.
                                        // Hidden columns with these display names fill only the
                                        // display cell and leave "_plain" as DBNull. Web, List and
                                        // WebList are matched on the inner name, hidden or not,
                                        // and fill both cells.
                                        if (columns[i].Hidden && columns[i].FieldDisplayName == "EncodedAbsUrl")
                                            rb[columns[i].FieldInnerName] = item["EncodedAbsUrl"].ToString();
                                        else if (columns[i].Hidden && columns[i].FieldDisplayName == "firstattachmenturl")
                                        {
                                            // Without attachments the cell stays unset. The
                                            // address of the first attachment is the attachment
                                            // folder prefix plus its file name.
                                            if (item.Attachments.Count > 0)
                                                rb[columns[i].FieldInnerName] = item.Attachments.UrlPrefix + item.Attachments[0];
                                        }
                                        else if (columns[i].Hidden && columns[i].FieldDisplayName == "URL")
                                        {
                                            // item.Url is relative to its web, so prefixing
                                            // web.Url and a slash gives a full address.
                                            rb[columns[i].FieldInnerName] = web.Url + "/" + item.Url;
                                        }
                                        else if (columns[i].FieldInnerName == "Web")
                                        {
                                            rb[columns[i].FieldInnerName] = web.Title;
                                            rb[columns[i].FieldInnerName + "_plain"] = web.Title;
                                        }
                                        else if (columns[i].FieldInnerName == "List")
                                        {
                                            rb[columns[i].FieldInnerName] = list.Title;
                                            rb[columns[i].FieldInnerName + "_plain"] = list.Title;
                                        }
                                        else if (columns[i].FieldInnerName == "WebList")
                                        {
                                            // For example, a web titled "Sales" and a list titled
                                            // "Orders" give "Sales Orders" in both cells.
                                            rb[columns[i].FieldInnerName] = web.Title + " " + list.Title;
                                            rb[columns[i].FieldInnerName + "_plain"] = web.Title + " " + list.Title;
                                        }
                                        else if (columns[i].Hidden && columns[i].FieldDisplayName == "ID")
                                            rb[columns[i].FieldInnerName] = item.ID.ToString();
                                        else if (columns[i].Hidden && columns[i].FieldDisplayName == "DocIcon")
                                            rb[columns[i].FieldInnerName] = item["DocIcon"].ToString();
                                        else if (columns[i].Hidden && columns[i].FieldDisplayName == "ContentTypeId")
                                            rb[columns[i].FieldInnerName] = item["ContentTypeId"].ToString();

                                        else if (item.Fields.ContainsField(columns[i].FieldInnerName))
                                        {
                                            // Reached only when the item has a field with this
                                            // inner name. A null value gives an empty display cell
                                            // and leaves "_plain" as DBNull, so typed columns stay
                                            // empty rather than showing zero.
                                            if (item[columns[i].FieldInnerName] == null)
                                                rb[columns[i].FieldInnerName] = "";
                                            else
                                            {
                                                if (!string.IsNullOrEmpty(columns[i].FieldType))
                                                {
                                                    switch (columns[i].FieldType.ToLower())
                                                    {
                                                        // Raw values go into the typed "_plain" columns, and
                                                        // the DataRow converts them to double or DateTime. A
                                                        // value it cannot convert throws into the cell's
                                                        // catch, which blanks the display cell.
                                                        case "number":
                                                            rb[columns[i].FieldInnerName + "_plain"] = item[columns[i].FieldDisplayName];
                                                            break;
                                                        case "currency":
                                                            rb[columns[i].FieldInnerName + "_plain"] = item[columns[i].FieldDisplayName];
                                                            break;
                                                        case "datetime":
                                                            rb[columns[i].FieldInnerName + "_plain"] = item[columns[i].FieldDisplayName];
                                                            break;
                                                        case "dateonly":
                                                            rb[columns[i].FieldInnerName + "_plain"] = item[columns[i].FieldDisplayName];
                                                            break;
                                                        // Any other type, including URL, stores the field's
                                                        // text rendering in "_plain".
                                                        default:
                                                            rb[columns[i].FieldInnerName + "_plain"] = item.Fields[columns[i].FieldDisplayName].GetFieldValueAsText(item[columns[i].FieldInnerName]);
                                                            break;
                                                    }
                                                }
                                                else
                                                {
                                                    rb[columns[i].FieldInnerName + "_plain"] = item.Fields[columns[i].FieldDisplayName].GetFieldValueAsText(item[columns[i].FieldInnerName]);
                                                }
                                                // A field without a FieldType is shown as the field's
                                                // HTML, as other types are.
                                                if ((columns[i].FieldType ?? "").ToUpper() == "URL" && ((SPFieldUrl)item.Fields[columns[i].FieldDisplayName]).DisplayFormat == SPUrlFieldFormatType.Image)
                                                {
                                                    // A URL field value holds the address, a comma and
                                                    // the description. Here the first part is the image
                                                    // source and the second the link target. A
                                                    // description that itself contains commas is split
                                                    // further, but only the first two parts are used.
                                                    string[] arrTemp = item[columns[i].FieldDisplayName].ToString().Split(',');
                                                    // When a link is built, both parts are HTML-encoded
                                                    // before they go into the attributes.
                                                    if (PictDescAsLink)
                                                    {
                                                        // With PictDescAsLink set and no second part that is an
                                                        // http or https address, the display value is left unset
                                                        // for this column.
                                                        Uri uriLink;
                                                        if (arrTemp.Length > 1 && arrTemp[1] != "" && Uri.TryCreate(arrTemp[1].Trim(), UriKind.Absolute, out uriLink)
                                                            && (uriLink.Scheme == Uri.UriSchemeHttp || uriLink.Scheme == Uri.UriSchemeHttps))
                                                            rb[columns[i].FieldInnerName] = "<a href=\"" + HttpUtility.HtmlEncode(arrTemp[1]) + "\"><img border=\"0\" src=\"" + HttpUtility.HtmlEncode(arrTemp[0]) + "\"/></a>";
                                                    }
                                                    else
                                                    {
                                                        // Without PictDescAsLink the description is ignored
                                                        // and only the encoded image is shown.
                                                        rb[columns[i].FieldInnerName] = "<img border=\"0\" src=\"" + HttpUtility.HtmlEncode(arrTemp[0]) + "\"/>";
                                                    }
                                                }
                                                else if ((columns[i].FieldType ?? "").ToLower() == "datetime")
                                                {
                                                    DateTime dtTemp = (DateTime)item[columns[i].FieldDisplayName];
                                                    // The display cell joins the short date and short
                                                    // time patterns of the thread's current culture;
                                                    // "_plain" keeps the full DateTime value.
                                                    rb[columns[i].FieldInnerName] = dtTemp.ToShortDateString() + " " + dtTemp.ToShortTimeString();
                                                }
                                                else if ((columns[i].FieldType ?? "").ToLower() == "dateonly")
                                                {
                                                    DateTime dtTemp = (DateTime)item[columns[i].FieldDisplayName];
                                                    // dateonly drops the time from the display cell
                                                    // only; "_plain" still holds the full DateTime.
                                                    rb[columns[i].FieldInnerName] = dtTemp.ToShortDateString();
                                                }
                                                else
                                                    rb[columns[i].FieldInnerName] = item.Fields[columns[i].FieldDisplayName].GetFieldValueAsHtml(item[columns[i].FieldInnerName]);
                                            }
                                        }
                                        else
                                        {
                                            // Reached when the item has no field with this inner
                                            // name. Names are matched case-insensitively, and any
                                            // name not listed leaves the display cell unset. None
                                            // of these cases write "_plain".
                                            switch (columns[i].FieldInnerName.ToLower())
                                            {

                                                case "weburl":
                                                    rb[columns[i].FieldInnerName] = web.Url;
                                                    break;
                                                case "linkurl":
                                                    rb[columns[i].FieldInnerName] = item["EncodedAbsUrl"].ToString();
                                                    break;
                                                case "webid":
                                                    // These IDs are read from the item's own web and
                                                    // list and written as GUID strings.
                                                    rb[columns[i].FieldInnerName] = item.Web.ID.ToString();
                                                    break;
                                                case "listid":
                                                    rb[columns[i].FieldInnerName] = item.ParentList.ID.ToString();
                                                    break;
                                                case "contenttypeid":
                                                    rb[columns[i].FieldInnerName] = item["ContentTypeId"].ToString();
                                                    break;
                                                case "title":
                                                    rb[columns[i].FieldInnerName] = item.Title;
                                                    break;
                                                case "guid":
                                                    rb[columns[i].FieldInnerName] = item["GUID"].ToString();
                                                    break;
                                                case "descriptionevent":
                                                    rb[columns[i].FieldInnerName] = item["DescriptionEvent"].ToString();
                                                    break;
                                                case "newsdate":
                                                    rb[columns[i].FieldInnerName] = item["NewsDate"].ToString();
                                                    break;
                                                case "picturelink":
                                                    // Only a missing picture gets the stock image path;
                                                    // a present value leaves the cell unset here.
                                                    if (item["PictureLink"] == null)
                                                    {
                                                        rb[columns[i].FieldInnerName] =
                                                          "/_layouts/images/GLOBGRAD.GIF";
                                                    }
                                                    break;
                                            }
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        rb[columns[i].FieldInnerName] = "";
                                    }
                                }
                                // Reached only for items that passed the permission check.
                                dt.Rows.Add(rb);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // The table leaves the elevated delegate through this captured variable.
                    resultTable = dt;
                }
            });
            // An empty source gives a table that has the schema but no rows.
            return resultTable;
        }
    }
}
