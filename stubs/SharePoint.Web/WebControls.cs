// Stand-in for SharePoint Server 2013's web layer (not SharePoint): layouts pages, style sheet
// registration, the page status bar and the delegate control.
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>A page under /_layouts/15.</summary>
    public class LayoutsPageBase : Page
    {
    }

    public class CssRegistration : Control
    {
        /// <summary>Links the style sheet once into the current page's head (else into its form).</summary>
        public static void Register(string url)
        {
            var page = (Page)HttpContext.Current.Handler;
            var registered = page.Items[typeof(CssRegistration)] as HashSet<string>;
            if (registered == null) page.Items[typeof(CssRegistration)] = registered = new HashSet<string>();
            if (!registered.Add(url)) return;
            string link = "<link rel=\"stylesheet\" type=\"text/css\" href=\"" + HttpUtility.HtmlAttributeEncode(url) + "\" />";
            if (page.Header != null) page.Header.Controls.Add(new LiteralControl(link));
            else page.ClientScript.RegisterClientScriptBlock(typeof(CssRegistration), url, link);
        }
    }

    public enum SPPageStatusColor { Green, Red }

    /// <summary>Shows status messages: one coloured div each, the message as HTML (as SharePoint's status bar takes it).</summary>
    public class SPPageStatusSetter : Control
    {
        readonly List<KeyValuePair<SPPageStatusColor, string>> statuses = new List<KeyValuePair<SPPageStatusColor, string>>();

        public void AddStatus(string title, string message, SPPageStatusColor color)
            => statuses.Add(new KeyValuePair<SPPageStatusColor, string>(color, "<b>" + HttpUtility.HtmlEncode(title) + ":</b> " + message));

        protected override void Render(HtmlTextWriter writer)
        {
            foreach (var status in statuses)
                writer.Write("<div class=\"ms-status-" + status.Key.ToString().ToLowerInvariant() + "\" style=\"background-color:"
                    + (status.Key == SPPageStatusColor.Green ? "#dff0d8" : "#f2dede") + "\">" + status.Value + "</div>");
        }
    }

    /// <summary>Holds the controls (ControlSrc) that the features active on the site and web register for ControlId.</summary>
    public class DelegateControl : PlaceHolder
    {
        public string ControlId { get; set; }

        protected override void OnInit(System.EventArgs e)
        {
            base.OnInit(e);
            SPContext context = SPContext.Current;
            var controls = context.Site.Features.Concat(context.Web.Features)
                .Select(f => Administration.SPFarm.Local.FeatureDefinitions[f.DefinitionId]).Where(d => d != null)
                .SelectMany(d => d.GetElementDefinitions(System.Globalization.CultureInfo.InvariantCulture))
                .Where(x => x.ElementType == "Control" && x.XmlDefinition.Attributes["Id"]?.Value == ControlId && x.XmlDefinition.Attributes["ControlSrc"] != null)
                .OrderBy(x => int.TryParse(x.XmlDefinition.Attributes["Sequence"]?.Value, out int n) ? n : 0);
            foreach (var control in controls)
                Controls.Add(Page.LoadControl(control.XmlDefinition.Attributes["ControlSrc"].Value));
        }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>
    /// Mono's ListBox throws from GetSelectedIndices when it has no items; web.config maps every
    /// asp:ListBox to this one.
    /// </summary>
    public class MonoListBox : System.Web.UI.WebControls.ListBox
    {
        public override int[] GetSelectedIndices() => Items.Count == 0 ? new int[0] : base.GetSelectedIndices();
    }
}
