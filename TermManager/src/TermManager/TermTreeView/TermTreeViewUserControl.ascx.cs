/*
 * Carries the term tree view web part's settings to the page's client script through hidden fields
 * and reports a selected term back to the web part. Each setting property reads through to the
 * attached web part, or returns a default when none is attached. On load the control picks a term
 * store and fills the hidden fields. If a term id was posted back, it then copies that term's uri,
 * default label, id and store name to the web part. The set methods let the tool part overwrite
 * individual hidden fields with newly posted settings.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using System.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

namespace TermManager.TermTreeView
{
    public partial class TermTreeViewUserControl : UserControl
    {
        /// <summary>
        /// Resolved in Page_Load. onTreeNodeSelect looks the selected term up in this store, so it
        /// must be set first.
        /// </summary>
        private TermStore mTermStore;
        private TermTreeView mWebPartControl;
        public TermTreeView WebPartControl
        {
            get { return mWebPartControl; }
            set { mWebPartControl = value; }
        }
        /// <summary>
        /// Without a web part, the settings default to the empty GUID for store, group and term
        /// set, an empty term, postback on, search mode off and no dialog CSS.
        /// </summary>
        public string TermStore
        {
            get { if (WebPartControl != null) return WebPartControl.TermStore; return Guid.Empty.ToString(); }
        }

        public string Group
        {
            get { if (WebPartControl != null) return WebPartControl.Group; return Guid.Empty.ToString(); }
        }

        public string TermSet
        {
            get { if (WebPartControl != null) return WebPartControl.TermSet; return Guid.Empty.ToString(); }
        }

        public string Term
        {
            get { if (WebPartControl != null) return WebPartControl.Term; return ""; }
        }

        public bool DoPostbackOnSelect
        {
            get { if (WebPartControl != null) return WebPartControl.DoPostbackOnSelect; return true; }
        }


        public bool SearchMode
        {
            get { if (WebPartControl != null) return WebPartControl.SearchMode; return false; }
        }

        public string DialogCSS
        {
            get { if (WebPartControl != null) return WebPartControl.DialogCSS; return ""; }
        }

        
        public TermTreeViewUserControl()
        {
            this.PreRender += new EventHandler(WebPart_ClientScript_PreRender);
        }

        private void WebPart_ClientScript_PreRender(object sender, EventArgs e)
        {
            //Register the jquery tree initializing script
            if(!Page.ClientScript.IsClientScriptBlockRegistered("jquery.dynatree_init"))
            {
                Page.ClientScript.RegisterClientScriptInclude("jquery", "/~/_layouts/15/TermManager/Scripts/jquery-1.8.3.min.js");
                Page.ClientScript.RegisterClientScriptInclude("jquery-ui.custom", "/~/_layouts/15/TermManager/Scripts/dynatree/jquery-ui.custom.js");
                Page.ClientScript.RegisterClientScriptInclude("jquery.cookie", "/~/_layouts/15/TermManager/Scripts/dynatree/jquery.cookie.js");
                Page.ClientScript.RegisterClientScriptInclude("jquery.dynatree", "/~/_layouts/15/TermManager/Scripts/dynatree/jquery.dynatree.js");
                Page.ClientScript.RegisterClientScriptInclude("jquery.qtip", "/~/_layouts/15/TermManager/Scripts/jquery.qtip.min.js");
                Page.ClientScript.RegisterClientScriptInclude("term_tooltip", "/~/_layouts/15/TermManager/Scripts/term_tooltip.js");
                Page.ClientScript.RegisterClientScriptInclude("jquery.dynatree_init", "/~/_layouts/15/TermManager/Scripts/termtreeview_webpart.js");


                // Stylesheet URLs are made absolute from the site collection URL.
                string root = SPContext.Current.Site.Url; // Get the url of the site.
                CssRegistration.Register(root + "/_layouts/15/TermManager/Css/jquery.qtip.min.css");
                CssRegistration.Register(root + "/_layouts/15/TermManager/Css/tm_termtreeview.css");
                CssRegistration.Register(root + "/_layouts/15/TermManager/Scripts/dynatree/ui.dynatree.css");
                CssRegistration.Register(root + "/_layouts/15/TermManager/Scripts/dynatree/jquery-ui-autocomplete.css");
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                //Get Termstore from site
                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
                // Throwing here sends control to the catch below, which shows the message in red
                // and skips the label, the hidden fields and the selection handling.
                if (session.TermStores.Count == 0)
                {
                    throw new Exception("No termstores available!");
                }
                // TermStore holds a store id as a string. An unknown id, or the empty-GUID
                // default, falls back to the first store.
                mTermStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(TermStore));
                if (mTermStore == null)
                {
                    mTermStore = session.TermStores[0];
                }
                grasp_term_tree_searchterm_label.Text = Microsoft.SharePoint.Utilities.SPUtility.GetLocalizedString("$Resources:grasp_term_treeview_webpart_searchterm_label", "TermManager", SPContext.Current.Web.Language);

                // updateParameters fills the hidden fields from the web part's settings.
                // onTreeNodeSelect then relies on mTermStore, which is set just above.
                updateParameters();
                onTreeNodeSelect();
            }
            catch (Exception ex)
            {
                grasp_term_tree_error_label.ForeColor = System.Drawing.Color.Red;
                grasp_term_tree_error_label.Text = ex.Message;
            }
        }

        public void updateParameters()
        {
            this.grasp_term_tree_termstore.Value = TermStore;
            this.grasp_term_tree_group.Value = Group;
            this.grasp_term_tree_termset.Value = TermSet;
            this.grasp_term_tree_term.Value = Term;
            // Booleans are passed to the client as the strings true and false.
            this.grasp_term_tree_dopostback.Value = DoPostbackOnSelect ? "true" : "false";
            this.grasp_term_tree_search_mode.Value = SearchMode ? "true" : "false";
            this.grasp_term_tree_css.Value = DialogCSS;
        }

        /// <summary>
        /// The tool part's ApplyChanges calls these set methods so the hidden fields carry the
        /// settings just posted, replacing what updateParameters wrote from the web part.
        /// </summary>
        public void setPostbackValue(bool b)
        {
            this.grasp_term_tree_dopostback.Value = b ? "true" : "false";
        }

        public void setTermStore(string termStore)
        {
            this.grasp_term_tree_termstore.Value = termStore;
        }

        public void setGroup(string group)
        {
            this.grasp_term_tree_group.Value = group;
        }

        public void setTermSet(string termset)
        {
            this.grasp_term_tree_termset.Value = termset;
        }

        public void setTerm(string term)
        {
            this.grasp_term_tree_term.Value = term;
        }

        /// <summary>
        /// Empties the hidden tree JSON so that a tree built under earlier settings is not sent to
        /// the browser.
        /// </summary>
        public void clearJsonTree()
        {
            this.grasp_term_tree_view_treejson.Value = "";
        }

        public void onTreeNodeSelect()
        {
            // An empty id means no term was posted back, so the web part's term details are left
            // unchanged.
            if(grasp_term_tree_view_guid.Value == "")
            {
                return;
            }
            
            // new Guid throws a FormatException for text that is not a GUID. When the call comes
            // from Page_Load, that message ends up in the error label.
            Term term = mTermStore.GetTerm(new Guid(grasp_term_tree_view_guid.Value));
            if (term == null)
            {
                return;
            }

            // The uri custom property is optional. Without it, TermNodeURI keeps whatever value it
            // had before.
            if (term.CustomProperties.ContainsKey("uri"))
            {
                WebPartControl.TermNodeURI = term.CustomProperties["uri"];
            }

            // First throws InvalidOperationException if the term has no label marked as default
            // for its language.
            WebPartControl.TermNodeLabel = term.Labels.First(x => x.IsDefaultForLanguage).Value;
            WebPartControl.TermNodeGUID = term.Id.ToString();
            WebPartControl.TermNodeTermStore = term.TermStore.Name;
        }
    }
}
