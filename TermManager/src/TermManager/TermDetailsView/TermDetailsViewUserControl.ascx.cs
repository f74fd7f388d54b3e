/*
 * Shows the details of one taxonomy term: its store, group and term set, labels and description in
 * a chosen language, children, parents, related terms and remaining custom properties. The
 * TermDetailsView web part loads this control, sets WebPartControl and, when a provider connects,
 * calls setTermData with a term store name and a term GUID. Page_Load fills the language list on
 * the first request and reads a "term" query value that, if already read, replaces the GUID passed
 * to setTermData. Before rendering, a sizing script and a stylesheet are registered for the page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Taxonomy;
using Grasp.ServiceLibrary.Data;
using Microsoft.SharePoint.Utilities;
using System.Globalization;
using System.Web;

namespace TermManager.TermDetailsView
{
    public class TermDetailsViewUserControl : UserControl
    {
        protected System.Web.UI.WebControls.Label tdv_error_label;
        protected System.Web.UI.WebControls.DropDownList tdv_language_selector;
        protected System.Web.UI.WebControls.Label tdv_termstore_label_content;
        protected System.Web.UI.WebControls.Label tdv_group_label_content;
        protected System.Web.UI.WebControls.Label tdv_termset_label_content;
        protected System.Web.UI.WebControls.Label tdv_term__prefered_label;
        protected System.Web.UI.WebControls.TextBox tdv_term__prefered_content;
        protected System.Web.UI.WebControls.Label tdv_alternative_labels_label;
        protected System.Web.UI.WebControls.ListBox tdv_alternative_labels_content;
        protected System.Web.UI.WebControls.Label tdv_description_label;
        protected System.Web.UI.WebControls.TextBox tdv_description_content;
        protected System.Web.UI.WebControls.Label tdv_parents_label;
        protected System.Web.UI.WebControls.Label tdv_children_label;
        protected System.Web.UI.WebControls.ListBox tdv_parents_content;
        protected System.Web.UI.WebControls.ListBox tdv_children_content;
        protected System.Web.UI.WebControls.Label tdv_related_label;
        protected System.Web.UI.WebControls.ListBox tdv_related_content;
        protected System.Web.UI.WebControls.Label tdv_custom_properties_label;
        protected System.Web.UI.WebControls.Table tdv_custom_properties_content;
        /// <summary>
        /// Set only on a non-postback request, from the "term" query value, and it is not carried
        /// across requests, so on postbacks it is null and the GUID from the connection is used.
        /// </summary>
        private string termId_parameter = null;

        TermDetailsView webPartControl;
        public TermDetailsView WebPartControl
        {
            get => webPartControl;
            set => webPartControl = value;
        }
        /// <summary>
        /// Without an attached web part this returns a new empty dictionary on each call, so
        /// anything added to it is lost.
        /// </summary>
        public IDictionary<string, ReadOnlyCollection<string>> UserData
        {
            get
            {
                if(WebPartControl != null)
                {
                    return WebPartControl.UserData;
                }
                return new Dictionary<string, ReadOnlyCollection<string>>();
            }
        }

        /// <summary>
        /// PreRender is wired in the constructor so that the script and stylesheet registration
        /// runs on every request that renders this control.
        /// </summary>
        public TermDetailsViewUserControl()
        {
            this.PreRender += new EventHandler(WebPart_ClientScript_PreRender);
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // The language list is built only on the first request, so a postback does not rebuild
            // it or reset the user's choice back to the default.
            if (!IsPostBack)
            {
                // populate language list
                SPLanguageCollection langs = SPLanguageSettings.GetGlobalInstalledLanguages(15);
                foreach (SPLanguage lang in langs)
                {
                    // Each item shows the culture's display name and carries the LCID as its
                    // value, for example value "1033" for English (United States); setTermData
                    // parses this value back to an int.
                    tdv_language_selector.Items.Add(new ListItem(new CultureInfo(lang.LCID).DisplayName, lang.LCID.ToString()));
                }
                tdv_language_selector.SelectedValue = CultureInfo.CurrentUICulture.LCID.ToString();
                termId_parameter = this.Request.QueryString["term"];
            }
        }

        /// <summary>
        /// sets termstore, guid of the term which information shall be displayed
        /// </summary>
        /// <param name="termStoreName">used to provider termstore information</param>
        /// <param name="guid">guid of the term to display</param>
        public void setTermData(string termStoreName, string guid)
        {
            // A "term" query value takes precedence over the GUID supplied by the connection.
            if (termId_parameter != null)
            {
                guid = termId_parameter;
            }

            // With no GUID the method returns before anything is cleared, so the controls keep
            // what they showed before.
            if (guid == null)
            {
                return;
            }

            TermStore termStore = null;
            // The error text is cleared on each attempt so that an earlier access message does not
            // remain once the store can be read.
            tdv_error_label.Text = "";

            try
            {
                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
                // get termstore information from existing session
                termStore = session.TermStores.FirstOrDefault(x => x.Name.Equals(termStoreName));
                // A store name that matches no term store, including a null name, falls back to
                // the session's first term store.
                if (termStore == null)
                {
                    termStore = session.TermStores[0];
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Only an access failure is turned into a message; the lists are not cleared in
                // this case.
                tdv_error_label.Text = "Unauthorized access to termstore. Please acquire appropriate rights.";
                return;
            }

            // text if field not set
            string tdv_noneLabel = SPUtility.GetLocalizedString("$Resources:grasp_tdv_none", "TermManager", SPContext.Current.Web.Language);

            // reset elements
            tdv_alternative_labels_content.Items.Clear();
            // All lists and the property table are cleared before the lookup, so if the term is
            // not found they stay empty while the store, group and term set labels keep their
            // earlier text.
            tdv_children_content.Items.Clear();
            tdv_parents_content.Items.Clear();
            tdv_related_content.Items.Clear();
            tdv_custom_properties_content.Rows.Clear();

            // get term
            Term term = getTerm(termStore, guid);
            // getTerm gives null both for an unknown id and for a string that is not a GUID.
            if (term == null)
            {
                return;
            }

            // present information

            // ---------------------------------------------------------------------
            tdv_termstore_label_content.Text = SPEncode.HtmlEncode(term.TermStore.Name);
            // group label
            tdv_group_label_content.Text = SPEncode.HtmlEncode(term.TermSet.Group.Name);
            // termset label
            tdv_termset_label_content.Text = SPEncode.HtmlEncode(term.TermSet.Name);
            // ---------------------------------------------------------------------

            // determine language - use chosen language if set or default language
            int selectedLanguage;
            try
            {
                // An empty selected value throws FormatException, and the current UI culture's
                // LCID is used instead.
                selectedLanguage = int.Parse(tdv_language_selector.SelectedValue);
            }
            catch (FormatException)
            {
                selectedLanguage = CultureInfo.CurrentUICulture.LCID;
            }

            // ---------------------------------------------------------------------
            // only consider default label - for the selected language - in first box
            tdv_term__prefered_content.Text = term.Labels.Where(x => x.IsDefaultForLanguage && x.Language == selectedLanguage).Select(x => x.Value).FirstOrDefault() ?? tdv_noneLabel;

            // consider all other labels for this language
            var labels = term.Labels.Where(x => !x.IsDefaultForLanguage && x.Language == selectedLanguage);
            // The label query is lazy and is evaluated again by Any below to decide whether to add
            // the none text.
            foreach (Microsoft.SharePoint.Taxonomy.Label label in labels)
            {
                tdv_alternative_labels_content.Items.Add(label.Value);
            }
            // none text
            if (!labels.Any())
            {
                tdv_alternative_labels_content.Items.Add(tdv_noneLabel);
            }
            // ---------------------------------------------------------------------

            // ---------------------------------------------------------------------
            string descriptionValue = term.GetDescription(selectedLanguage);
            // A null or empty description for the selected language shows the none text.
            tdv_description_content.Text = (descriptionValue != null && descriptionValue != "") ? descriptionValue : tdv_noneLabel;
            // ---------------------------------------------------------------------

            // ---------------------------------------------------------------------
            // determine childs of node
            foreach (Term childTerm in term.Terms)
            {
                // Children from the term hierarchy come first, followed by children whose GUIDs
                // TermTools reads from the term.
                tdv_children_content.Items.Add(childTerm.Name);
            }

            string[] childGuids = TermTools.getChildGUIDs(term);
            foreach (var childGuid in childGuids)
            {
                // These GUIDs are converted with the Guid constructor rather than through getTerm;
                // ids that match no term in the store are skipped.
                Term childTerm = termStore.GetTerm(new System.Guid(childGuid));
                if (childTerm != null)
                {
                    tdv_children_content.Items.Add(childTerm.Name);
                }
            }

            // The none text is shown only when the term has no hierarchy children and TermTools
            // reports no additional children.
            if (term.Terms.Count == 0 && !TermTools.hasAdditionalChilds(term))
            {
                tdv_children_content.Items.Add(tdv_noneLabel);
            }
            // ---------------------------------------------------------------------

            // ---------------------------------------------------------------------
            // add parent information for node
            if (term.Parent != null)
            {
                // The hierarchy parent, or the none text for a top-level term, is listed first;
                // parents found through TermTools are appended after it.
                tdv_parents_content.Items.Add(term.Parent.Name);
            } else{
                tdv_parents_content.Items.Add( tdv_noneLabel );
            }
            string[] parentGuids = TermTools.getParentGUIDs(term);
            foreach (var parentGuid in parentGuids)
            {
                Term parentTerm = getTerm(termStore, parentGuid);
                if (parentTerm != null)
                {
                    tdv_parents_content.Items.Add(parentTerm.Name);
                }
            }
            // ---------------------------------------------------------------------

            // ---------------------------------------------------------------------
            string[] relatedGuids = TermTools.getRelatedGUIDs(term);
            // Related terms come only from TermTools GUIDs; when none resolve the related list is
            // left empty, with no none text.
            foreach (var relatedGuid in relatedGuids)
            {
                Term relatedTerm = getTerm(termStore, relatedGuid);
                if (relatedTerm != null)
                {
                    tdv_related_content.Items.Add(relatedTerm.Name);
                }
            }
            // ---------------------------------------------------------------------

            // ---------------------------------------------------------------------
            // add other custom properties for node
            var otherCustomProperties = term.CustomProperties.Where(x => (!x.Key.StartsWith("parent") && !x.Key.StartsWith("children") && !x.Key.StartsWith("related")));
            // Keys beginning with "parent", "children" or "related" are excluded, so "parentIds"
            // is skipped while "source" gets a row; both key and value are HTML-encoded before
            // going into the cells.
            foreach (var otherCustomProperty in otherCustomProperties)
            {
                TableRow newRow = new TableRow();
                TableCell keyCell = new TableCell();
                keyCell.Text = SPEncode.HtmlEncode(otherCustomProperty.Key);
                newRow.Cells.Add(keyCell);
                TableCell valueCell = new TableCell();
                valueCell.Text = SPEncode.HtmlEncode(otherCustomProperty.Value);
                newRow.Cells.Add(valueCell);
                this.tdv_custom_properties_content.Rows.Add(newRow);
            }

            // none
            if (!otherCustomProperties.Any())
            {
                // With no remaining properties, a single-cell row holding the literal text "none"
                // is added.
                TableRow newRow = new TableRow();
                TableCell valueCell = new TableCell();
                valueCell.Text = "none";
                newRow.Cells.Add(valueCell);
                this.tdv_custom_properties_content.Rows.Add(newRow);
            }
            // ---------------------------------------------------------------------
        }

        /// <summary>
        /// returns the term reference for the given guid information
        /// </summary>
        /// <param name="termStore">reference of the termstore</param>
        /// <param name="guid">guid of the term</param>
        /// <returns>term reference, null if the term is not found in the termstore</returns>
        private Term getTerm(TermStore termStore, string guid)
        {
            // A string that is not a GUID, such as a malformed "term" query value, finds no term.
            Guid termId;
            // TryParse avoids a FormatException for a malformed id and returns null instead.
            if (!Guid.TryParse(guid, out termId)) return null;
            Term term = termStore.GetTerm(termId);
            return term;            
        }

        /// <summary>
        /// registers clientscript block for jquery to set initial dimensions correctly
        /// </summary>
        private void WebPart_ClientScript_PreRender(object sender, EventArgs e)
        {
            if (!this.Page.ClientScript.IsClientScriptBlockRegistered("tdv_webpart"))
            {

                // After sp.js loads, each .grasp_tdv_table's parent is sized only when
                // #s4-workspace exists: its height becomes the workspace height less one
                // twentieth, so 800 becomes 760, and its width is fixed at its current client
                // width.
                string jsBlock = @"<script type=""text/javascript"">

(function () {

    var init = function() {
                    $('.grasp_tdv_table').each(function(i, e) { 
                         // for use in dialog, autoset width and height
                        if ($('#s4-workspace').length == 0) return;
                        var height = $('#s4-workspace')[0].clientHeight;
                        height -= height / 20;
                        var width = $(e).parent().get(0).clientWidth;

                        $(e).parent().css({ width: width, height: height });
                    });
   };
   ExecuteOrDelayUntilScriptLoaded(init, 'sp.js');

} ());               
            </script>";

                // only add initialisation on page where the webpart is supposed to be loaded
                System.Uri uri = HttpContext.Current.Request.Url;
                // The script is registered only when the request URL contains
                // /TermTreeBrowser.aspx; on other pages the layout is left to the stylesheet.
                if (uri.AbsoluteUri.Contains("/TermTreeBrowser.aspx"))
                {
                    this.Page.ClientScript.RegisterClientScriptBlock(this.GetType(), "grasp_tdv_init", jsBlock);
                }

                string path = SPContext.Current.Site.Url;
                // The stylesheet path is built from the site collection URL, so it resolves under
                // that site's _layouts folder, and it is registered whatever the page.
                CssRegistration.Register(path + "/_layouts/TermManager/Css/tm_termdetails_webpart.css");

            }
        }

    }
}
