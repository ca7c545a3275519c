// Stand-in for SharePoint 2010's server object model (Microsoft.SharePoint), not SharePoint:
// fields, users, content types and permissions, read from the data file (see SPSite.cs).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>A field, from a Field element in the form of a field schema (Name, DisplayName, Type, ...).</summary>
    public class SPField
    {
        protected readonly XElement Data;

        internal SPField(XElement data)
        {
            Data = data;
        }

        internal static SPField Create(XElement data)
        {
            // A User field becomes a plain SPField here, whereas SharePoint's SPFieldUser derives
            // from SPFieldLookup, so a type test for SPFieldLookup is false for user fields in
            // this stub.
            switch (SPData.Attr(data, "Type"))
            {
                case "Choice":
                    return new SPFieldChoice(data);
                case "MultiChoice":
                    return new SPFieldMultiChoice(data);
                case "Lookup":
                case "LookupMulti":
                    return new SPFieldLookup(data);
                case "URL":
                    return new SPFieldUrl(data);
                default:
                    return new SPField(data);
            }
        }

        public string InternalName
        {
            get { return Data.Attribute("Name").Value; }
        }

        public string Title
        {
            get { return SPData.Attr(Data, "DisplayName", InternalName); }
        }

        public Guid Id
        {
            get { return new Guid(SPData.Attr(Data, "ID", Guid.Empty.ToString())); }
        }

        public string TypeAsString
        {
            get { return Data.Attribute("Type").Value; }
        }

        public Type FieldValueType
        {
            get
            {
                switch (TypeAsString)
                {
                    case "Number":
                    case "Currency":
                        return typeof(double);
                    case "DateTime":
                        return typeof(DateTime);
                    case "Boolean":
                        return typeof(bool);
                    default:
                        return typeof(string);
                }
            }
        }

        public bool Hidden
        {
            get { return SPData.Flag(Data, "Hidden", false); }
        }

        public bool Indexable
        {
            get { return SPData.Flag(Data, "Indexable", true); }
        }

        public bool CanBeDisplayedInEditForm
        {
            get { return SPData.Flag(Data, "CanBeDisplayedInEditForm", true); }
        }

        public bool Filterable
        {
            get { return SPData.Flag(Data, "Filterable", true); }
        }

        public string SchemaXml
        {
            get { return Data.ToString(SaveOptions.DisableFormatting); }
        }

        internal object Parse(string value)
        {
            return value == null ? null : Convert.ChangeType(value, FieldValueType, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The value as text: Yes or No for a yes/no value; of a lookup or user value ("1;#Text")
        /// or of several choices (";#A;#B;#") only the texts, joined by "; ".
        /// </summary>
        public string GetFieldValueAsText(object value)
        {
            if (value == null)
                return "";
            if (value is bool)
                return (bool)value ? "Yes" : "No";
            string text = Convert.ToString(value, CultureInfo.CurrentCulture);
            string[] parts = text.Split(new[] { ";#" }, StringSplitOptions.None);
            if (parts.Length == 1)
                return text;
            bool idPairs = this is SPFieldLookup || TypeAsString == "User";
            return string.Join("; ", parts.Where((p, i) => p != "" && !(idPairs && i % 2 == 0)));
        }

        /// <summary>The text, HTML-encoded; a URL value ("address, description") as a link.</summary>
        public string GetFieldValueAsHtml(object value)
        {
            string text = GetFieldValueAsText(value);
            int comma = text.IndexOf(", ", StringComparison.Ordinal);
            if (this is SPFieldUrl && comma >= 0)
                return "<a href=\"" + HttpUtility.HtmlAttributeEncode(text.Substring(0, comma)) + "\">"
                    + HttpUtility.HtmlEncode(text.Substring(comma + 2)) + "</a>";
            return HttpUtility.HtmlEncode(text);
        }
    }

    public class SPFieldMultiChoice : SPField
    {
        internal SPFieldMultiChoice(XElement data) : base(data)
        {
        }

        public StringCollection Choices
        {
            get
            {
                StringCollection choices = new StringCollection();
                choices.AddRange(Data.Descendants("CHOICE").Select(c => c.Value).ToArray());
                return choices;
            }
        }
    }

    public class SPFieldChoice : SPFieldMultiChoice
    {
        internal SPFieldChoice(XElement data) : base(data)
        {
        }
    }

    public class SPFieldLookup : SPField
    {
        internal SPFieldLookup(XElement data) : base(data)
        {
        }

        public Guid LookupWebId
        {
            get { return new Guid(Data.Attribute("WebId").Value); }
        }

        public string LookupList
        {
            get { return Data.Attribute("List").Value; }
        }

        public string LookupField
        {
            get { return SPData.Attr(Data, "ShowField", "Title"); }
        }
    }

    public enum SPUrlFieldFormatType
    {
        Hyperlink,
        Image
    }

    public class SPFieldUrl : SPField
    {
        internal SPFieldUrl(XElement data) : base(data)
        {
        }

        public SPUrlFieldFormatType DisplayFormat
        {
            get { return (SPUrlFieldFormatType)Enum.Parse(typeof(SPUrlFieldFormatType), SPData.Attr(Data, "Format", "Hyperlink")); }
        }
    }

    public class SPFieldCollection : ReadOnlyCollection<SPField>
    {
        internal SPFieldCollection(IEnumerable<XElement> data) : base(data.Select(SPField.Create).ToList())
        {
        }

        /// <summary>The field with this display name.</summary>
        public SPField this[string displayName]
        {
            get
            {
                SPField field = this.FirstOrDefault(f => f.Title == displayName);
                if (field == null)
                    throw new ArgumentException("Field '" + displayName + "' does not exist.");
                return field;
            }
        }

        public bool ContainsField(string name)
        {
            return this.Any(f => f.InternalName == name || f.Title == name);
        }

        /// <summary>The field with this internal name, else with this display name.</summary>
        public SPField GetField(string name)
        {
            return this.FirstOrDefault(f => f.InternalName == name) ?? this[name];
        }
    }

    public class SPUser
    {
        internal SPUser(XElement data)
        {
            LoginName = data.Attribute("Login").Value;
            Name = data.Attribute("Name").Value;
        }

        public string LoginName { get; private set; }
        public string Name { get; private set; }
    }

    public class SPContentType
    {
        internal SPContentType(XElement data)
        {
            Id = data.Attribute("ID").Value;
            Name = data.Attribute("Name").Value;
            Hidden = SPData.Flag(data, "Hidden", false);
        }

        public string Id { get; private set; }
        public string Name { get; private set; }
        public bool Hidden { get; private set; }
    }

    public class SPContentTypeCollection : ReadOnlyCollection<SPContentType>
    {
        internal SPContentTypeCollection(IList<SPContentType> types) : base(types)
        {
        }
    }

    [Flags]
    public enum SPBasePermissions : ulong
    {
        EmptyMask = 0,
        ViewListItems = 0x1,
        ViewPages = 0x20000,
        FullMask = 0x7FFFFFFFFFFFFFFF
    }

    /// <summary>
    /// A web, list or item: a login named in the DenyTo attribute of it or of a web or list above it
    /// has no permission on it, any other all.
    /// </summary>
    public abstract class SPSecurableObject
    {
        protected readonly XElement Data;

        internal SPSecurableObject(XElement data)
        {
            Data = data;
        }

        public SPBasePermissions GetUserEffectivePermissions(string login)
        {
            IEnumerable<string> denied = Data.AncestorsAndSelf().SelectMany(e => SPData.Attr(e, "DenyTo", "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            return denied.Contains(login, StringComparer.OrdinalIgnoreCase) ? SPBasePermissions.EmptyMask : SPBasePermissions.FullMask;
        }
    }

    /// <summary>There are no rights to raise here: the code runs as it is.</summary>
    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            secureCode();
        }
    }
}
