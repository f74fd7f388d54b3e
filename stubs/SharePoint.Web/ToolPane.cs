// Stand-in for SharePoint Server 2013's web layer (not SharePoint): the tool pane that edits the
// selected web part through its tool parts, and the two standard tool parts.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebPartPages
{
    /// <summary>One section of the tool pane; RenderToolPart writes its inputs, ApplyChanges reads them back.</summary>
    public abstract class ToolPart : WebControl
    {
        public string Title { get; set; }
        protected internal ToolPane ParentToolPane { get; internal set; }

        public virtual void ApplyChanges() { }
        public virtual void SyncChanges() { }
        public virtual void CancelChanges() { }
        protected virtual void RenderToolPart(HtmlTextWriter output) { }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<fieldset class=\"ms-ToolPartSpacing\"><legend>" + HttpUtility.HtmlEncode(Title) + "</legend>");
            RenderToolPart(writer);
            writer.Write("</fieldset>");
        }
    }

    /// <summary>The web part's own properties: its title.</summary>
    public sealed class WebPartToolPart : ToolPart
    {
        public WebPartToolPart() { Title = "Appearance"; }

        string Key => UniqueID + "title";

        protected override void RenderToolPart(HtmlTextWriter output)
            => output.Write("Title<br /><input type='text' name=\"" + Key + "\" value=\"" + HttpUtility.HtmlAttributeEncode(ParentToolPane.SelectedWebPart.Title) + "\" />");

        public override void ApplyChanges()
        {
            string title = Page.Request.Form[Key];
            if (title != null) ParentToolPane.SelectedWebPart.Title = title;
        }
    }

    /// <summary>The web part's browsable stored properties, one text box each.</summary>
    public sealed class CustomPropertyToolPart : ToolPart
    {
        public CustomPropertyToolPart() { Title = "Miscellaneous"; }

        IEnumerable<PropertyDescriptor> Properties => TypeDescriptor.GetProperties(ParentToolPane.SelectedWebPart).Cast<PropertyDescriptor>()
            .Where(p => p.IsBrowsable && !p.IsReadOnly && p.Attributes[typeof(WebPartStorageAttribute)] != null);

        protected override void RenderToolPart(HtmlTextWriter output)
        {
            foreach (PropertyDescriptor p in Properties)
                output.Write("<div>" + HttpUtility.HtmlEncode(((FriendlyNameAttribute)p.Attributes[typeof(FriendlyNameAttribute)])?.FriendlyName ?? p.Name)
                    + "<br /><input type='text' name=\"" + UniqueID + p.Name + "\" value=\""
                    + HttpUtility.HtmlAttributeEncode(p.Converter.ConvertToInvariantString(p.GetValue(ParentToolPane.SelectedWebPart))) + "\" /></div>");
        }

        public override void ApplyChanges()
        {
            foreach (PropertyDescriptor p in Properties)
            {
                string value = Page.Request.Form[UniqueID + p.Name];
                if (value != null) p.SetValue(ParentToolPane.SelectedWebPart, p.Converter.ConvertFromInvariantString(value));
            }
        }
    }

    /// <summary>
    /// The tool pane the web part manager opens for ToolPaneView=2: the selected web part's tool
    /// parts, and Apply, which calls every part's ApplyChanges and then its SyncChanges, and stores
    /// the web part's shared properties.
    /// </summary>
    public sealed class ToolPane : WebControl, INamingContainer
    {
        /// <summary>The request value naming the selected web part's ID, as SharePoint's hidden field does.</summary>
        internal const string SelectedWebPartKey = "MSOTlPn_SelectedWpId";

        ToolPart[] parts;

        internal ToolPane(WebPart selectedWebPart) { SelectedWebPart = selectedWebPart; }

        public WebPart SelectedWebPart { get; }
        public Button Apply { get; } = new Button { ID = "Apply", Text = "Apply" };

        protected override HtmlTextWriterTag TagKey => HtmlTextWriterTag.Div;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            CssClass = "ms-ToolPaneOuter";
            parts = SelectedWebPart.GetToolParts();
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i].ID = "ToolPart" + i;
                parts[i].ParentToolPane = this;
                Controls.Add(parts[i]);
            }
            Apply.Click += (sender, args) =>
            {
                foreach (ToolPart part in parts) part.ApplyChanges();
                foreach (ToolPart part in parts) part.SyncChanges();
                ((SPWebPartManager)Parent).SaveProperties(SelectedWebPart);
            };
            Controls.Add(Apply);
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // the tool parts' selects post back with __doPostBack()
            Page.ClientScript.GetPostBackEventReference(this, "");
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write("<input type=\"hidden\" name=\"" + SelectedWebPartKey + "\" value=\"" + HttpUtility.HtmlAttributeEncode(SelectedWebPart.ID) + "\" />");
            writer.Write("<h2 class=\"ms-ToolPaneTitle\">" + HttpUtility.HtmlEncode(SelectedWebPart.Title) + "</h2>");
            base.RenderContents(writer);
        }
    }
}
