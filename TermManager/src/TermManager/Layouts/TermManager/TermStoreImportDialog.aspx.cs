/*
 * Backs a dialog that chooses where a file's terms go: a term store, plus either an existing group
 * or a new group with a typed name, along with import option checkboxes. The constructor hooks
 * PreRender to register client script. That script flags a typed new group name that already
 * exists as a group option and disables submit. Page_Load fills the store list on the first
 * request and rebuilds the group list for the selected store on every request. When the dialog is
 * opened for a list item (ListId and ItemId in the query string), it stores the file's length in a
 * hidden field. On the first request it also preselects the store and group recorded on that item.
 */
using Grasp.ServiceLibrary.Data;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.WebControls;
using System;
using Microsoft.SharePoint.Utilities;
using System.Web.UI.WebControls;
using System.Globalization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;


using System.Web.Security;

using System.Drawing;



namespace TermManager.Layouts.TermManager
{
    public partial class TermStoreImportDialog : LayoutsPageBase
    {
        public TermStoreImportDialog()
        {
            // PreRender runs after Page_Load, so the ClientIDs put into the script are final when
            // it is built.
            this.PreRender += new EventHandler(WebPart_ClientScript_PreRender);
        }

        private void WebPart_ClientScript_PreRender(object sender, EventArgs e)
        {
            // The script uses jQuery-style calls and assumes "$" is available on the page. On each
            // keyup it compares the typed group name with every group option's value. A match
            // turns the field red and disables the submit button.
            String script = @"<script type=""text/javascript"">
                var term_load_dialog_IDs = {};
                term_load_dialog_IDs.igncons_checkbox = '#<%=ts_dialog_ignoreconstraints.ClientID %>';
                term_load_dialog_IDs.moveTerms = '#<%=ts_dialog_moveTerms.ClientID %>';
                term_load_dialog_IDs.deleteObsoleteTerms = '#<%=ts_dialog_deleteObsoleteTerms.ClientID %>';
                term_load_dialog_IDs.deleteManuallyCreatedTerms = '#<%=ts_dialog_deleteManuallyCreatedTerms.ClientID %>';
                term_load_dialog_IDs.deleteObsoleteLabels = '#<%=ts_dialog_deleteObsoleteLabels.ClientID %>';
                term_load_dialog_IDs.termstore_dropdown = '#<%=ts_dialog_termstore_name.ClientID %>';
                term_load_dialog_IDs.termstore_group_dropdown = '#<%=ts_dialog_termstore_group.ClientID %>';
                term_load_dialog_IDs.termstore_group_name = '#<%=ts_dialog_group_name.ClientID %>';
                term_load_dialog_IDs.filesize = '#<%=filesize.ClientID %>';
                term_load_dialog_IDs.ts_dialog_import_submitbutton = '#<%=ts_dialog_import_submitbutton.ClientID %>';                
                
                // listener for group name textfield
                $(function() { 
                   var group_input = $(term_load_dialog_IDs.termstore_group_name);
                   var submitButton = $(term_load_dialog_IDs.ts_dialog_import_submitbutton);
                   group_input.keyup(function() { 
                        var group_exists = false;
                        $('#<%=ts_dialog_termstore_group.ClientID %> option').each(function(i, e) { 
                            if ($(e).attr('value') == group_input.val()) {
                                group_exists = true;
                            }
                        });
                        if (group_exists) {
                            group_input.css( { 'background-color': 'red' } ); 
                            submitButton.attr('disabled', true);
                        } else {
                           group_input.css( { 'background-color': 'white' } ); 
                           submitButton.attr('disabled', false);
                        }
                    });
                });
            </script>";


            // The server-tag markers inside this C# string are never evaluated, so each one is
            // swapped for the real ClientID by hand. Any marker added to the script needs a
            // matching Replace.
            script = script.Replace("<%=filesize.ClientID %>", this.FileSize.ClientID);
            script = script.Replace("<%=ts_dialog_ignoreconstraints.ClientID %>", ts_dialog_ignoreconstraints.ClientID);
            script = script.Replace("<%=ts_dialog_moveTerms.ClientID %>", ts_dialog_moveTerms.ClientID);
            script = script.Replace("<%=ts_dialog_deleteObsoleteTerms.ClientID %>", ts_dialog_deleteObsoleteTerms.ClientID);
            script = script.Replace("<%=ts_dialog_deleteManuallyCreatedTerms.ClientID %>", ts_dialog_deleteManuallyCreatedTerms.ClientID);
            script = script.Replace("<%=ts_dialog_deleteObsoleteLabels.ClientID %>", ts_dialog_deleteObsoleteLabels.ClientID);
            script = script.Replace("<%=ts_dialog_termstore_name.ClientID %>", ts_dialog_termstore_name.ClientID);
            script = script.Replace("<%=ts_dialog_termstore_group.ClientID %>", ts_dialog_termstore_group.ClientID);
            script = script.Replace("<%=ts_dialog_group_name.ClientID %>", ts_dialog_group_name.ClientID);
            script = script.Replace("<%=ts_dialog_import_submitbutton.ClientID %>", ts_dialog_import_submitbutton.ClientID);

            // Registering under the fixed key "ti_init" means the block is emitted once per page
            // type.
            ClientScript.RegisterClientScriptBlock(this.GetType(), "ti_init", script);
        }


        protected override void InitializeCulture()
        {
            String langID = new System.Globalization.CultureInfo((int)SPContext.Current.Web.Language).Name;
            this.UICulture = langID;
            this.Culture = langID;
        }





        protected void Page_Load(Object sender, EventArgs e)
        {
            // The "create new" option carries the value "__createnew__". That value is the
            // sentinel for "make a new group", checked below and recognised by the keyup script.
            String grasp_create_new = SPUtility.GetLocalizedString("$Resources:grasp_create_new", "TermManager", SPContext.Current.Web.Language);

            if (!IsPostBack)
            {
                try
                {
                    ts_dialog_termstore_group.Items.Clear();
                    ts_dialog_termstore_group.Items.Add(new ListItem(grasp_create_new, "__createnew__"));

                    ts_dialog_termstore_name.AutoPostBack = true;
                    ts_dialog_termstore_group.AutoPostBack = true;

                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        using (SPSite site = new SPSite(SPContext.Current.Site.ID, SPContext.Current.Site.Zone))
                        {
                            TaxonomySession session = new TaxonomySession(site);


                            // With no term store available, the list is hidden and submit is
                            // disabled. The return only leaves the delegate, so Page_Load
                            // continues after it.
                            if (session.TermStores.Count == 0)
                            {
                                error_label.ForeColor = System.Drawing.Color.Red;
                                error_label.Text = "No termstore available. Please install Managed Metadata service.";
                                this.ts_dialog_termstore_name.Visible = false;
                                this.ts_dialog_import_submitbutton.Enabled = false;
                                return;
                            }


                            foreach (TermStore termstore in session.TermStores)
                            {
                                ts_dialog_termstore_name.Items.Add(termstore.Name);
                            }
                        }
                    });
                }
                catch (UnauthorizedAccessException)
                {
                    error_label.ForeColor = System.Drawing.Color.Red;
                    error_label.Text = "You don't have access to the termstore. Please authorize accordingly.";
                    this.ts_dialog_termstore_name.Visible = false;
                    this.ts_dialog_import_submitbutton.Enabled = false;
                }
            }


            String termstore_name = ts_dialog_termstore_name.SelectedValue;
            String group_name = ts_dialog_termstore_group.SelectedValue;
            try
            {


                // The option checkboxes are re-enabled on every request before any later step
                // changes them.
                ts_dialog_deleteManuallyCreatedTerms.Enabled = true;
                ts_dialog_deleteObsoleteLabels.Enabled = true;
                ts_dialog_deleteObsoleteTerms.Enabled = true;
                ts_dialog_moveTerms.Enabled = true;

                // The group name text box is only usable when "create new" is chosen. Otherwise it
                // is emptied, so a name typed earlier is not posted with an existing group.
                if (ts_dialog_termstore_group.SelectedValue == "__createnew__")
                {
                    ts_dialog_group_name.Enabled = true;
                }
                else
                {
                    ts_dialog_group_name.Enabled = false;
                    ts_dialog_group_name.Text = "";
                }
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite site = new SPSite(SPContext.Current.Site.ID, SPContext.Current.Site.Zone))
                    {
                        TaxonomySession session = new TaxonomySession(site);
                        // The group list is rebuilt only for the store whose name matches the
                        // current choice, with "create new" always first.
                        foreach (TermStore termstore in session.TermStores)
                        {
                            if (termstore.Name.Equals(termstore_name))
                            {
                                ts_dialog_termstore_group.Items.Clear();
                                ts_dialog_termstore_group.Items.Add(new ListItem(grasp_create_new, "__createnew__"));
                                foreach (Microsoft.SharePoint.Taxonomy.Group group in termstore.Groups)
                                {
                                    ts_dialog_termstore_group.Items.Add(new ListItem(group.Name));
                                }
                                // The earlier group choice is restored only where an item with
                                // equal text and value exists, because ListItem equality compares
                                // both.
                                ts_dialog_termstore_group.SelectedIndex = this.ts_dialog_termstore_group.Items.IndexOf(new ListItem(group_name));
                            }
                        }
                    }
                });
            }
            catch (UnauthorizedAccessException)
            {
                error_label.ForeColor = System.Drawing.Color.Red;
                error_label.Text = "You don't have access to the termstore. Please authorize accordingly.";
                this.ts_dialog_termstore_name.Visible = false;
                this.ts_dialog_import_submitbutton.Enabled = false;
            }




            // Without a ListId the dialog was not opened for a list item, so the file-based steps
            // are skipped.
            string listIdStr = Page.Request["ListId"];
            if (listIdStr == null || listIdStr.Equals(string.Empty))
                return; // not called via list

            // Whenever ListId is given, ItemId must be present and numeric, or Int32.Parse throws.
            int itemId = Int32.Parse(Page.Request["ItemId"]);
            SPWeb web = SPContext.Current.Web;
            SPList list = web.Lists.GetList(new Guid(listIdStr), true);
            SPListItem item = list.GetItemById(itemId);
            // The file's byte length goes into a hidden field whose client id the script records
            // as "filesize".
            FileSize.Value = item.File.Length.ToString();

            // The fields are checked under their internal names but read under their display
            // names, so both must exist and the values must be non-null.
            if (item.Fields.ContainsField("DeployedToTermstore") && item["Deployed to termstore"] != null && item.Fields.ContainsField("DeployedToGroup") &&
                item["Deployed to group"] != null)
            {
                // Preselection happens only on the first request, so later user changes made
                // through postbacks are not overwritten by the stored target.
                if (!IsPostBack)
                {
                    ts_dialog_termstore_name.SelectedIndex = ts_dialog_termstore_name.Items.IndexOf(new ListItem((string)item["Deployed to termstore"]));
                    ts_dialog_termstore_group.SelectedIndex = ts_dialog_termstore_group.Items.IndexOf(new ListItem((string)item["Deployed to group"]));
                    ts_dialog_group_name.Enabled = false;

                    ts_dialog_moveTerms.Enabled = true;
                    ts_dialog_deleteObsoleteTerms.Enabled = true;
                    ts_dialog_deleteManuallyCreatedTerms.Enabled = true;
                    ts_dialog_deleteObsoleteLabels.Enabled = true;
                }
            }

        }

        /// <summary>
        /// These control fields are bound by name to the controls declared in the page markup.
        /// </summary>
        protected System.Web.UI.WebControls.Label error_label;
        protected System.Web.UI.WebControls.Label Label3;
        protected System.Web.UI.WebControls.DropDownList ts_dialog_termstore_name;
        protected System.Web.UI.WebControls.Label Label2;
        protected System.Web.UI.WebControls.DropDownList ts_dialog_termstore_group;
        protected System.Web.UI.WebControls.Label Label1;
        protected System.Web.UI.WebControls.TextBox ts_dialog_group_name;
        protected System.Web.UI.WebControls.CheckBox ts_dialog_ignoreconstraints;
        protected System.Web.UI.WebControls.CheckBox ts_dialog_moveTerms;
        protected System.Web.UI.WebControls.CheckBox ts_dialog_deleteObsoleteTerms;
        protected System.Web.UI.WebControls.CheckBox ts_dialog_deleteManuallyCreatedTerms;
        protected System.Web.UI.WebControls.CheckBox ts_dialog_deleteObsoleteLabels;
        protected System.Web.UI.WebControls.HiddenField FileSize;
        protected System.Web.UI.WebControls.Button ts_dialog_import_submitbutton;
    }
}
