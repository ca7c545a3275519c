// Stand-in for SharePoint 2010's Microsoft.SharePoint.WebPartPages, not SharePoint: the web part
// base class, tool parts and a tool pane that hosts them, with the part's settings kept in session
// state in place of SharePoint's personalization store.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Microsoft.SharePoint.WebPartPages
{
    public class WebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        /// <summary>Mono's WebPart.Direction throws NotImplementedException when a part renders.</summary>
        public override ContentDirection Direction
        {
            get { return ContentDirection.NotSet; }
            set { }
        }

        public virtual ToolPart[] GetToolParts()
        {
            return new ToolPart[] { new WebPartToolPart() };
        }

        /// <summary>Gives the part back the settings last applied in its tool pane.</summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Dictionary<string, object> saved = HttpContext.Current.Session[PersonalizationKey] as Dictionary<string, object>;
            if (saved == null)
                return;
            foreach (PropertyInfo property in PersonalizableProperties())
            {
                object value = saved[property.Name];
                property.SetValue(this, value);
                // A setter that decodes what it is given (a tool part posts some values URL-encoded)
                // gets the value escaped, so that the part reads back what was applied.
                if (value is string && !value.Equals(property.GetValue(this)))
                    property.SetValue(this, Uri.EscapeDataString((string)value));
            }
        }

        internal void SavePersonalization()
        {
            HttpContext.Current.Session[PersonalizationKey] = PersonalizableProperties().ToDictionary(p => p.Name, p => p.GetValue(this));
        }

        private string PersonalizationKey
        {
            get { return "Personalization:" + UniqueID; }
        }

        private IEnumerable<PropertyInfo> PersonalizableProperties()
        {
            return GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Where(p => p.CanRead && p.CanWrite && p.IsDefined(typeof(PersonalizableAttribute), true));
        }
    }

    /// <summary>A section of the tool pane that edits the selected web part.</summary>
    public abstract class ToolPart : WebPart
    {
        public ToolPane ParentToolPane { get; internal set; }

        public virtual void ApplyChanges()
        {
        }
    }

    /// <summary>SharePoint's section for the common web part settings: here it shows nothing.</summary>
    public class WebPartToolPart : ToolPart
    {
    }

    /// <summary>
    /// Edits the web part it is given: shows the tool parts that the part hands out, each under its
    /// title, and on OK has each apply its changes, then keeps the part's settings.
    /// </summary>
    public class ToolPane : WebControl, INamingContainer
    {
        private ToolPart[] toolParts;

        public WebPart SelectedWebPart { get; set; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            toolParts = SelectedWebPart.GetToolParts();
            foreach (ToolPart part in toolParts)
            {
                part.ParentToolPane = this;
                if (part.Title != "")
                    Controls.Add(new LiteralControl("<h3>" + HttpUtility.HtmlEncode(part.Title) + "</h3>"));
                Controls.Add(part);
            }
            Button ok = new Button();
            ok.ID = "btnApply";
            ok.Text = "OK";
            ok.Click += delegate
            {
                foreach (ToolPart part in toolParts)
                    part.ApplyChanges();
                SelectedWebPart.SavePersonalization();
            };
            Controls.Add(ok);
        }

        protected override HtmlTextWriterTag TagKey
        {
            get { return HtmlTextWriterTag.Div; }
        }
    }
}
