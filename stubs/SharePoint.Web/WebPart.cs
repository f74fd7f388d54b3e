// Stand-in for SharePoint Server 2013's web layer (not SharePoint): the web part base, its zone and
// its property attributes. The web part derives from Panel, not from Mono's
// System.Web.UI.WebControls.WebParts.WebPart: Mono's throws NotImplementedException while rendering
// (Direction, DataBind) and its Part.Controls is a collection the control tree never sees, so
// children added to it are neither rendered nor run.
using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebPartPages
{
    public abstract class WebPart : Panel, INamingContainer
    {
        public virtual string Title { get; set; } = "";

        /// <summary>Set when the part failed as its connection's consumer: shown in place of its content.</summary>
        public string ConnectErrorMessage { get; internal set; }

        /// <summary>As ASP.NET's Part: reading the children creates them first.</summary>
        public override ControlCollection Controls
        {
            get { EnsureChildControls(); return base.Controls; }
        }

        /// <summary>Children are created at Init, so they read posted values and load before connections are activated.</summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            EnsureChildControls();
        }

        /// <summary>The tool parts the tool pane shows for this web part.</summary>
        public virtual ToolPart[] GetToolParts() => new ToolPart[] { new WebPartToolPart(), new CustomPropertyToolPart() };

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<div class=\"ms-webpart-chrome\">");
            if (!string.IsNullOrWhiteSpace(Title))
                writer.Write("<h2 class=\"ms-webpart-titleText\">" + HttpUtility.HtmlEncode(Title) + "</h2>");
            if (ConnectErrorMessage == null) base.Render(writer);
            else writer.Write("<div class=\"ms-error\">Web Part Error: " + HttpUtility.HtmlEncode(ConnectErrorMessage) + "</div>");
            writer.Write("</div>");
        }
    }

    /// <summary>A zone: its ZoneTemplate's web parts.</summary>
    public class WebPartZone : WebControl
    {
        [Browsable(false), PersistenceMode(PersistenceMode.InnerProperty), TemplateInstance(TemplateInstance.Single)]
        public ITemplate ZoneTemplate { get; set; }

        protected override HtmlTextWriterTag TagKey => HtmlTextWriterTag.Div;

        protected override void OnInit(EventArgs e)
        {
            ZoneTemplate?.InstantiateIn(this);
            base.OnInit(e);
        }
    }

    public enum Storage { Shared }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class WebPartStorageAttribute : Attribute
    {
        public WebPartStorageAttribute(Storage storage) { Storage = storage; }
        public Storage Storage { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class FriendlyNameAttribute : Attribute
    {
        public FriendlyNameAttribute(string friendlyName) { FriendlyName = friendlyName; }
        public string FriendlyName { get; }
    }
}
