// Stand-in for SharePoint 2010's server object model (Microsoft.SharePoint), not SharePoint:
// only the members that this project calls. What it answers comes from one XML data file, named
// by the appSetting "SharePointDataFile" (relative to the application's folder); see README.md.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    internal static class SPData
    {
        private static XElement root;

        internal static XElement Root
        {
            get
            {
                if (root == null)
                    root = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                        ConfigurationManager.AppSettings["SharePointDataFile"])).Root;
                return root;
            }
        }

        internal static string Attr(XElement e, string name, string fallback = null)
        {
            XAttribute a = e.Attribute(name);
            return a == null ? fallback : a.Value;
        }

        internal static bool Flag(XElement e, string name, bool fallback)
        {
            XAttribute a = e.Attribute(name);
            return a == null ? fallback : a.Value.Equals("TRUE", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>The request's site and web: here always the data file's site and its root web.</summary>
    public class SPContext
    {
        /// <summary>
        /// Each read builds a new context from the data file and never gives null, unlike
        /// SharePoint, where Current is the request's context and null outside an HTTP request.
        /// </summary>
        public static SPContext Current
        {
            get { return new SPContext(); }
        }

        private SPContext()
        {
            Site = new SPSite(SPData.Root.Attribute("Url").Value);
            Web = Site.RootWeb;
        }

        public SPSite Site { get; private set; }
        public SPWeb Web { get; private set; }
    }

    public class SPSite : IDisposable
    {
        private readonly string requestUrl;

        /// <summary>Opens the site from any URL under the site's URL; OpenWeb() then gives the web at that URL.</summary>
        public SPSite(string url)
        {
            Url = SPData.Root.Attribute("Url").Value.TrimEnd('/');
            if (!IsUnder(url, Url))
                throw new FileNotFoundException("The site " + url + " could not be found.");
            requestUrl = url;
        }

        public string Url { get; private set; }

        public string ServerRelativeUrl
        {
            get { return new Uri(Url).AbsolutePath; }
        }

        public SPWeb RootWeb
        {
            get { return new SPWeb(this, SPData.Root.Element("Web"), null); }
        }

        public SPWeb OpenWeb()
        {
            return AllWebs().Where(w => IsUnder(requestUrl, w.Url)).OrderBy(w => w.Url.Length).Last();
        }

        public SPWeb OpenWeb(Guid id)
        {
            SPWeb web = AllWebs().FirstOrDefault(w => w.ID == id);
            if (web == null)
                throw new FileNotFoundException("There is no web with the id " + id + ".");
            return web;
        }

        internal IEnumerable<SPWeb> AllWebs()
        {
            return RootWeb.SelfAndBelow();
        }

        private static bool IsUnder(string url, string baseUrl)
        {
            url = url.TrimEnd('/');
            return url.Equals(baseUrl, StringComparison.OrdinalIgnoreCase)
                || url.StartsWith(baseUrl + "/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Dispose does nothing here, unlike SharePoint, where disposing an SPSite releases the
        /// resources it holds.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class SPWeb : SPSecurableObject, IDisposable
    {
        private readonly SPSite site;

        internal SPWeb(SPSite site, XElement data, SPWeb parent) : base(data)
        {
            this.site = site;
            ParentWeb = parent;
            Url = parent == null ? site.Url : parent.Url + "/" + SPData.Attr(data, "Url");
        }

        public Guid ID
        {
            get { return new Guid(Data.Attribute("ID").Value); }
        }

        public string Title
        {
            get { return Data.Attribute("Title").Value; }
        }

        public string Url { get; private set; }

        public SPWeb ParentWeb { get; private set; }

        public IEnumerable<SPWeb> Webs
        {
            get { return Data.Elements("Web").Select(e => new SPWeb(site, e, this)).ToList(); }
        }

        public IEnumerable<SPWeb> GetSubwebsForCurrentUser()
        {
            return Webs.Where(w => (w.GetUserEffectivePermissions(CurrentUser.LoginName) & SPBasePermissions.ViewPages) != 0).ToList();
        }

        public SPListCollection Lists
        {
            get { return new SPListCollection(Data.Elements("List").Select(e => new SPList(this, e)).ToList()); }
        }

        public SPFieldCollection Fields
        {
            get { return new SPFieldCollection(Data.Elements("Field")); }
        }

        public SPContentTypeCollection ContentTypes
        {
            // Every web here gives the same content types, those at the data file's root, whereas
            // SharePoint gives each web its own content type collection.
            get { return new SPContentTypeCollection(SPData.Root.Elements("ContentType").Select(e => new SPContentType(e)).ToList()); }
        }

        public SPUser CurrentUser
        {
            get { return new SPUser(SPData.Root.Element("CurrentUser")); }
        }

        public CultureInfo Locale
        {
            get { return new CultureInfo(SPData.Attr(SPData.Root, "Locale", "en-US")); }
        }

        internal IEnumerable<SPWeb> SelfAndBelow()
        {
            return new[] { this }.Concat(Webs.SelectMany(w => w.SelfAndBelow()));
        }

        /// <summary>
        /// Rows of WebId, ListId and ID for the items of the lists that query.Lists names (its List
        /// IDs, else its BaseType, hidden lists only with Hidden='TRUE'), in the webs of the
        /// query.Webs scope (empty: this web; Recursive; SiteCollection), at most RowLimit rows.
        /// The CAML Where of query.Query is left to SharePoint: this stand-in does not evaluate it.
        /// </summary>
        public DataTable GetSiteData(SPSiteDataQuery query)
        {
            // ViewFields is ignored and the table always has these three columns, whereas
            // SharePoint adds a column for each field that ViewFields names.
            DataTable table = new DataTable();
            table.Columns.Add("WebId");
            table.Columns.Add("ListId");
            table.Columns.Add("ID");
            string scope = string.IsNullOrEmpty(query.Webs) ? "" : SPData.Attr(XElement.Parse(query.Webs), "Scope", "");
            IEnumerable<SPWeb> webs = scope == "SiteCollection" ? site.AllWebs()
                : scope == "Recursive" ? SelfAndBelow() : new[] { this };
            XElement lists = XElement.Parse(query.Lists);
            List<Guid> ids = lists.Elements("List").Select(l => new Guid(l.Attribute("ID").Value)).ToList();
            foreach (SPWeb web in webs)
                foreach (SPList list in web.Lists)
                {
                    if (ids.Count > 0 ? !ids.Contains(list.ID)
                        : SPData.Attr(lists, "BaseType", list.BaseType) != list.BaseType || (list.Hidden && !SPData.Flag(lists, "Hidden", false)))
                        continue;
                    foreach (SPListItem item in list.Items)
                    {
                        if (query.RowLimit > 0 && table.Rows.Count >= query.RowLimit)
                            return table;
                        table.Rows.Add(web.ID.ToString("B"), list.ID.ToString("B"), item.ID.ToString());
                    }
                }
            return table;
        }

        /// <summary>
        /// Dispose does nothing here, unlike SharePoint, where disposing an SPWeb releases the
        /// resources it holds.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class SPSiteDataQuery
    {
        public string Webs { get; set; }
        public string Lists { get; set; }
        public string Query { get; set; }
        public string ViewFields { get; set; }
        public uint RowLimit { get; set; }
    }

    public class SPListCollection : ReadOnlyCollection<SPList>
    {
        internal SPListCollection(IList<SPList> lists) : base(lists)
        {
        }

        public SPList this[string title]
        {
            get { return Find(l => l.Title.Equals(title, StringComparison.OrdinalIgnoreCase), title); }
        }

        public SPList this[Guid id]
        {
            get { return Find(l => l.ID == id, id.ToString()); }
        }

        private SPList Find(Func<SPList, bool> match, string name)
        {
            SPList list = this.FirstOrDefault(match);
            if (list == null)
                throw new ArgumentException("List '" + name + "' does not exist.");
            return list;
        }
    }

    public class SPList : SPSecurableObject
    {
        internal SPList(SPWeb web, XElement data) : base(data)
        {
            ParentWeb = web;
        }

        internal SPWeb ParentWeb { get; private set; }

        public Guid ID
        {
            get { return new Guid(Data.Attribute("ID").Value); }
        }

        public string Title
        {
            get { return Data.Attribute("Title").Value; }
        }

        public bool Hidden
        {
            get { return SPData.Flag(Data, "Hidden", false); }
        }

        internal string BaseType
        {
            get { return SPData.Attr(Data, "BaseType", "0"); }
        }

        internal string Url
        {
            get { return SPData.Attr(Data, "Url", "Lists/" + Title); }
        }

        public SPFieldCollection Fields
        {
            get { return new SPFieldCollection(Data.Elements("Field")); }
        }

        public IEnumerable<SPListItem> Items
        {
            get { return Data.Elements("Item").Select(e => new SPListItem(this, e)).ToList(); }
        }

        public SPListItem GetItemById(int id)
        {
            SPListItem item = Items.FirstOrDefault(i => i.ID == id);
            if (item == null)
                throw new ArgumentException("Item does not exist: " + id);
            return item;
        }
    }

    /// <summary>An item: its values are the Item element's attributes, named by internal name.</summary>
    public class SPListItem : SPSecurableObject
    {
        internal SPListItem(SPList list, XElement data) : base(data)
        {
            ParentList = list;
        }

        public SPList ParentList { get; private set; }

        public SPWeb Web
        {
            get { return ParentList.ParentWeb; }
        }

        public SPFieldCollection Fields
        {
            get { return ParentList.Fields; }
        }

        public int ID
        {
            get { return int.Parse(Data.Attribute("ID").Value); }
        }

        public string Title
        {
            get { return (string)this["Title"]; }
        }

        /// <summary>Web-relative: the list's folder, then the document's file name or "ID_.000".</summary>
        public string Url
        {
            get { return ParentList.Url + "/" + SPData.Attr(Data, "FileLeafRef", ID + "_.000"); }
        }

        public SPAttachmentCollection Attachments
        {
            get
            {
                return new SPAttachmentCollection(Web.Url + "/" + ParentList.Url + "/Attachments/" + ID + "/",
                    Data.Elements("Attachment").Select(a => a.Value).ToList());
            }
        }

        /// <summary>
        /// A field's value by its internal or display name, typed as the field says. EncodedAbsUrl
        /// and DocIcon are worked out; other names that are no field are read as they stand.
        /// </summary>
        public object this[string name]
        {
            get
            {
                SPFieldCollection fields = Fields;
                if (fields.ContainsField(name))
                {
                    SPField field = fields.GetField(name);
                    return field.Parse(SPData.Attr(Data, field.InternalName));
                }
                if (name == "EncodedAbsUrl")
                    return Web.Url + "/" + Uri.EscapeUriString(Url);
                if (name == "DocIcon")
                    return Path.GetExtension(Url).TrimStart('.').ToLowerInvariant();
                if (Data.Attribute(name) == null)
                    throw new ArgumentException("Value does not fall within the expected range: " + name);
                return Data.Attribute(name).Value;
            }
        }
    }

    public class SPAttachmentCollection
    {
        private readonly List<string> files;

        internal SPAttachmentCollection(string urlPrefix, List<string> files)
        {
            UrlPrefix = urlPrefix;
            this.files = files;
        }

        public string UrlPrefix { get; private set; }

        public int Count
        {
            get { return files.Count; }
        }

        public string this[int index]
        {
            get { return files[index]; }
        }
    }
}
