using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using System;
using System.Linq;
using System.Web.UI;

namespace TermManager.TermDetailsView
{
    public class TermTreeDetailsToolPart : ToolPart
    {

        // Name of the variable
        private string mTreeviewVariable;

        /// <summary>
        /// Renames the toolpart, adds event handler for form initialisation to get the correct name for the control
        /// </summary>
        public TermTreeDetailsToolPart()
        {
            this.Title = "TermDetailsView Webpart settings";
            this.Init += new EventHandler(TermDetailsViewToolPart_Init);
        }

        /// <summary>
        /// Sets the variable name.
        /// </summary>
        private void TermDetailsViewToolPart_Init(object sender, EventArgs e)
        {
            // Derived from UniqueID so the form field name is unique on the page and matches what
            // RenderToolPart writes.
            mTreeviewVariable = this.UniqueID + "variable";
        }

        /// <summary>
        /// Applys the new settings from the user
        /// </summary>
        public override void ApplyChanges()
        {
            // Cast throws InvalidCastException if the pane's selected web part is not a
            // TermDetailsView.
            TermDetailsView webPart = (TermDetailsView)ParentToolPane.SelectedWebPart;
            // Form field is read by the name set in Init; if the field is absent this stores null.
            webPart.TreeViewVariable = Page.Request.Form[mTreeviewVariable];
        }

        // We do not need these functions

        public override void SyncChanges()
        {
        }

        public override void CancelChanges()
        {
        }

        /// <summary>
        /// Renders the toolpart, produces html for simple textbox with the variable name
        /// </summary>
        protected override void RenderToolPart(HtmlTextWriter output)
        {
            // save a reference to the selected webpart
            TermDetailsView webPart = (TermDetailsView)ParentToolPane.SelectedWebPart;

            // write html
            output.Write("<div style=\"margin-top: 10px;\">");
            // The value is HTML-encoded because it echoes a stored, user-entered setting into
            // markup.
            output.Write("Variable name" +
                "<input type='text' name=\"" + mTreeviewVariable + "\" id='grasp_treeviewdetails_webpart_filter_variable_name' value=\"" + SPEncode.HtmlEncode(webPart.TreeViewVariable) + "\" style=\"width: 100%\"/>");
            output.Write("</div>");
        }
    }
}
