/*
 * Runs a download dialog that exports a term store, group or term set from the site's managed
 * metadata in a chosen serialization format. Three cascading drop-downs (term store, group, term
 * set) share one localized "please select" entry as the sentinel for "nothing chosen at this
 * level". Page_Load fills the term store list on the first request only, then on every request
 * rebuilds the group and term set lists under the current choice. Query-string values can preset
 * these choices. The export button handler then builds an exporter for the narrowest chosen scope
 * and streams the result back as a file attachment.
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
using System.Text;
using System.IO;
using System.Linq;
using System.Drawing;

namespace TermManager.Layouts.TermManager
{
    public partial class TermStoreExportDialog : LayoutsPageBase
    {
        protected override void InitializeCulture()
        {
            // The web's language is an LCID, which CultureInfo turns into a culture name, e.g.
            // 1033 becomes "en-US". That name then drives both resource lookup and formatting for
            // this request.
            String langID = new System.Globalization.CultureInfo((int)SPContext.Current.Web.Language).Name;
            this.UICulture = langID;
            this.Culture = langID;
        }
        protected void Page_Load(Object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                // This resets all three lists to the sentinel alone, so on a first request index 0
                // of each list is the sentinel.
                clearControls();

                ts_dialog_termstore_name.AutoPostBack = true;
                ts_dialog_group_name.AutoPostBack = true;
                ts_dialog_termset_name.AutoPostBack = true;

                // The format list holds the enum member names, so Enum.Parse in the export handler
                // can turn the chosen text straight back into the enum value.
                String[] choices = Enum.GetNames(typeof(SkosExporter.FORMAT));

                foreach (String choice in choices)
                {
                    ts_dialog_format.Items.Add(choice);
                }
                ts_dialog_uriprefix.Text = SPContext.Current.Site.Url + "/";

                // Term stores are read under elevated rights through a new SPSite. Objects from
                // SPContext would keep the current user's rights.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite site = new SPSite(SPContext.Current.Site.ID, SPContext.Current.Site.Zone))
                    {

                        TaxonomySession session = new TaxonomySession(site);
                        foreach (TermStore termstore in session.TermStores)
                        {
                            ts_dialog_termstore_name.Items.Add(new ListItem(termstore.Name));
                        }
                    }
                });
            }

            // Event wiring is not kept between requests, so the handler is attached on every load.
            // Page_Load runs before postback events fire, which lets the click reach it.
            ts_dialog_export_submitbutton.Click += new EventHandler(ts_dialog_termstore_export);

            try
            {
                String termstore_name = ts_dialog_termstore_name.SelectedValue;
                String group_name = ts_dialog_group_name.SelectedValue;
                String termset_name = ts_dialog_termset_name.SelectedValue;

                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite site = new SPSite(SPContext.Current.Site.ID, SPContext.Current.Site.Zone))
                    {
                        TaxonomySession session = new TaxonomySession(site);
                        if (Page.Request["termstore"] != null && Page.Request["termstore"] != "")
                        {
                            // The "termstore" parameter is matched against each store's
                            // Id.ToString(), so it must use the Guid's default hyphenated form to
                            // match.
                            TermStore termstore = (from x in session.TermStores where x.Id.ToString().Equals(Page.Request["termstore"]) select x).FirstOrDefault();
                            if (termstore != null)
                            {
                                termstore_name = termstore.Name;
                            }
                            else
                            {
                                // An unknown term store id falls back to the first store in the
                                // session, not to the sentinel.
                                termstore = session.TermStores[0];
                                termstore_name = termstore.Name;
                            }
                        }
                        if (Page.Request["group"] != null && Page.Request["group"] != "")
                        {
                            group_name = Page.Request["group"];
                        }
                        if (Page.Request["termset"] != null && Page.Request["termset"] != "")
                        {
                            termset_name = Page.Request["termset"];
                        }



                        String please_select = SPUtility.GetLocalizedString("$Resources:grasp_please_select", "TermManager", SPContext.Current.Web.Language);


                        // Export is enabled only when all three levels hold a real choice. Any
                        // sentinel left at a level disables the button.
                        this.ts_dialog_export_submitbutton.Enabled = (!please_select.Equals(termstore_name) && !please_select.Equals(group_name) && !please_select.Equals(termset_name));

                        //if no termstore was selected, reset sub-levels
                        if (please_select.Equals(termstore_name))
                        {
                            // Index 0 is the sentinel, so clearing a parent choice pushes both
                            // child lists back to "please select".
                            this.ts_dialog_group_name.SelectedIndex = 0;
                            this.ts_dialog_termset_name.SelectedIndex = 0;
                        }

                        //if no group was selected, reset sub-levels
                        if (please_select.Equals(group_name))
                        {
                            this.ts_dialog_termset_name.SelectedIndex = 0;
                        }



                        foreach (TermStore ts in session.TermStores)
                        {
                            // Only the selected store's groups are rebuilt. The term set list is
                            // refilled only for the group whose name equals the current group
                            // choice.
                            if (!termstore_name.Equals(please_select) && ts.Name.Equals(termstore_name))
                            {
                                this.ts_dialog_group_name.Items.Clear();
                                this.ts_dialog_group_name.Items.Add(please_select);
                                this.ts_dialog_termset_name.Items.Clear();
                                this.ts_dialog_termset_name.Items.Add(please_select);

                                foreach (Microsoft.SharePoint.Taxonomy.Group gp in ts.Groups)
                                {
                                    this.ts_dialog_group_name.Items.Add(new ListItem(gp.Name));

                                    if (!this.ts_dialog_group_name.Equals(please_select) && gp.Name.Equals(group_name))
                                    {
                                        this.ts_dialog_termset_name.Items.Clear();
                                        this.ts_dialog_termset_name.Items.Add(please_select);


                                        foreach (TermSet tset in gp.TermSets)
                                        {
                                            this.ts_dialog_termset_name.Items.Add(new ListItem(tset.Name));
                                        }
                                        // ListItem equality compares both Text and Value, and new
                                        // ListItem(name) sets both to name, so this finds the
                                        // matching entry. For example, "Topics" matches the item
                                        // added as new ListItem("Topics").
                                        this.ts_dialog_termset_name.SelectedIndex = this.ts_dialog_termset_name.Items.IndexOf(new ListItem(termset_name));
                                    }
                                }
                                this.ts_dialog_group_name.SelectedIndex = this.ts_dialog_group_name.Items.IndexOf(new ListItem(group_name));
                                // The store's selection is set explicitly as well, so a store
                                // picked through the query string shows as selected.
                                this.ts_dialog_termstore_name.SelectedIndex = this.ts_dialog_termstore_name.Items.IndexOf(new ListItem(termstore_name));
                                break;
                            }

                        }
                    }
                });
            }
            catch (UnauthorizedAccessException)
            {
                // Only access-denied errors are caught here. The term store list is hidden and
                // export is disabled.
                error_label.ForeColor = System.Drawing.Color.Red;
                error_label.Text = "You don't have access to the termstore. Please authorize accordingly.";
                this.ts_dialog_termstore_name.Visible = false;
                this.ts_dialog_export_submitbutton.Enabled = false;
            }
        }

        /// <summary>
        /// All three lists are reset to one sentinel entry each. Page_Load's "reset to index 0"
        /// logic depends on the sentinel being first.
        /// </summary>
        private void clearControls()
        {
            String please_select = SPUtility.GetLocalizedString("$Resources:grasp_please_select", "TermManager", SPContext.Current.Web.Language);
            ts_dialog_termstore_name.Items.Clear();
            ts_dialog_termstore_name.Items.Add(please_select);
            ts_dialog_group_name.Items.Clear();
            ts_dialog_group_name.Items.Add(please_select);
            ts_dialog_termset_name.Items.Clear();
            ts_dialog_termset_name.Items.Add(please_select);
        }

        /// <summary>
        /// These control fields are bound by name to the controls declared in the page markup.
        /// </summary>
        protected System.Web.UI.WebControls.DropDownList ts_dialog_termstore_name;
        protected System.Web.UI.WebControls.DropDownList ts_dialog_group_name;
        protected System.Web.UI.WebControls.DropDownList ts_dialog_termset_name;
        protected System.Web.UI.WebControls.DropDownList ts_dialog_format;
        protected System.Web.UI.WebControls.TextBox ts_dialog_uriprefix;
        protected System.Web.UI.WebControls.Label error_label;
        protected System.Web.UI.WebControls.Button ts_dialog_export_submitbutton;


        public void ts_dialog_termstore_export(object sender, EventArgs e)
        {
            // Unlike Page_Load, the export reads through the context site without elevation, so it
            // runs with the current user's rights.
            SPSite site = SPContext.Current.Site;
            string termstore_name = ts_dialog_termstore_name.SelectedValue;
            string group_name = ts_dialog_group_name.SelectedValue;
            string termset_name = ts_dialog_termset_name.SelectedValue;
            string uri_prefix = ts_dialog_uriprefix.Text;
            bool exportAvailableForTagging = true;
            bool exportGuid = true;
            bool exportCreationDate = true;
            bool exportCreator = true;
            bool exportModificationDate = false;

            // The text chosen in the format list is an enum member name, because Page_Load filled
            // the list from Enum.GetNames.
            SkosExporter.FORMAT format = (SkosExporter.FORMAT)Enum.Parse(typeof(SkosExporter.FORMAT), ts_dialog_format.SelectedValue);
            MemoryStream ms = getTermData(site, termstore_name, group_name, termset_name, format, uri_prefix, exportAvailableForTagging, exportGuid, exportCreationDate, exportCreator, exportModificationDate);

            // GetBuffer returns the whole underlying array, which may be longer than the data
            // written. Only the first Length bytes are decoded as UTF-8.
            String res = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);


            Response.ContentType = "application/octet-stream";
            Response.Clear();

            // The file name comes from the store name, with spaces and any invalid file-name
            // characters turned into '_'. For example, "Main Store" becomes "Main_Store" plus the
            // format's suffix.
            String filename = termstore_name.Replace(' ', '_');
            foreach (char c in Path.GetInvalidFileNameChars()) filename = filename.Replace(c, '_');
            Response.AddHeader("Content-Disposition", "attachment; filename=" + filename + "." + SkosExporter.suffixForFormat[format]);

            Response.Flush();
            Response.Write(res);
            Response.Flush();
            // Ending the response stops the page pipeline, so no dialog markup is appended after
            // the exported text.
            Response.End();
        }


        /// <summary>
        /// The scope is chosen by walking names downward and stopping at the first sentinel level.
        /// For example, with store "A" and a sentinel group, the whole store A is exported. A name
        /// that matches nothing leaves the site-level exporter created first. At each level the
        /// first matching name wins.
        /// </summary>
        private MemoryStream getTermData(SPSite site, string termstore_name, string group_name, string termset_name, SkosExporter.FORMAT format, String uri_prefix, Boolean exportAvailableForTagging, Boolean exportGUID, Boolean exportCreationDate, Boolean exportCreator, Boolean exportModificationDate)
        {
            string please_select = SPUtility.GetLocalizedString("$Resources:grasp_please_select", "TermManager", SPContext.Current.Web.Language);
            SkosExporter skos_exporter = new SkosExporter(site);
            if (please_select.Equals(termstore_name))
            {
                skos_exporter = new SkosExporter(site);
            }
            else
            {
                TaxonomySession session = new TaxonomySession(site);
                foreach (TermStore termstore in session.TermStores)
                {
                    if (termstore_name.Equals(termstore.Name))
                    {
                        if (please_select.Equals(group_name))
                        {
                            skos_exporter = new SkosExporter(termstore);
                        }
                        else
                        {
                            foreach (Microsoft.SharePoint.Taxonomy.Group gp in termstore.Groups)
                            {
                                if (group_name.Equals(gp.Name))
                                {
                                    if (please_select.Equals(termset_name))
                                    {
                                        skos_exporter = new SkosExporter(gp);
                                    }
                                    else
                                    {
                                        foreach (TermSet termset in gp.TermSets)
                                        {
                                            if (termset_name.Equals(termset.Name))
                                            {
                                                skos_exporter = new SkosExporter(termset);
                                                break;
                                            }
                                        }
                                    }
                                    break;
                                }
                            }
                        }
                        break;
                    }
                }
            }
            MemoryStream res_stream = new MemoryStream();

            // A non-null prefix replaces the exporter's own prefix. Page_Load defaults it to the
            // site URL plus "/".
            if (uri_prefix != null)
            {
                skos_exporter._prefix = uri_prefix;
            }

            // The exporter writes into res_stream. The stream's position is not reset, because the
            // caller reads it through GetBuffer and Length.
            skos_exporter.exportTaxonomyAsSKOS(res_stream, format, exportAvailableForTagging, exportGUID, exportCreationDate, exportCreator, exportModificationDate);

            return res_stream;
        }
    }
}
