/*
 * Renders the editing pane for the term tree view web part as raw HTML and copies the posted
 * choices back into it. RenderToolPart writes a filter box, a postback checkbox, cascading term
 * store, group and term set drop-downs, and a term text box. Each drop-down posts the form back on
 * change, so the next render can list the children of the new choice. ApplyChanges reads the same
 * form fields, whose names the Init handler builds from UniqueID, and writes them to the web
 * part's properties and to the hidden fields of its user control.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using System.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

namespace TermManager.TermTreeView
{
    public class TermTreeViewToolPart : Microsoft.SharePoint.WebPartPages.ToolPart
    {
        /// <summary>
        /// Form field names for the settings. They are set in the Init handler and shared by
        /// RenderToolPart, which writes inputs under these names, and ApplyChanges, which reads
        /// them back from Request.Form.
        /// </summary>
        private string termstore = null;
        private string group = null;
        private string termset = null;
        private string term = null;
        private string filtervariable = null;
        private string doPostback = null;

        void TermTreeViewToolPart_Init(object sender, EventArgs e)
        {
            // UniqueID depends on the control's place in the page's control tree, so the names are
            // built at Init rather than in the constructor. The prefix keeps them apart from other
            // controls' form fields.
            termstore = this.UniqueID + "termstore";
            group = this.UniqueID + "group";
            termset = this.UniqueID + "termset";
            term = this.UniqueID + "term";
            filtervariable = this.UniqueID + "filtervariable";
            doPostback = this.UniqueID + "doPostback";
        }

        public TermTreeViewToolPart()
        {
            this.Title = "TermTreeView Webpart settings";
            this.Init += new EventHandler(TermTreeViewToolPart_Init);
        }

        public override void ApplyChanges()
        {
            TermTreeView treeview = (TermTreeView)this.ParentToolPane.SelectedWebPart;
            treeview.TermStore = this.Page.Request.Form[termstore];
            treeview.Group = this.Page.Request.Form[group];
            treeview.TermSet = this.Page.Request.Form[termset];
            treeview.Term = this.Page.Request.Form[term];
            // A checkbox with no value attribute posts the string "on" when checked and is left
            // out of the form when unchecked, so a missing field reads as false.
            treeview.DoPostbackOnSelect = (this.Page.Request.Form[doPostback] == "on");
            treeview.FilterVariable = this.Page.Request.Form[filtervariable];

            // The same values also go into the user control's hidden fields. The cached tree JSON
            // is cleared so that a tree built for the old settings is not sent back.
            treeview.TermViewControl.setTermStore(this.Page.Request.Form[termstore]);
            treeview.TermViewControl.setGroup(this.Page.Request.Form[group]);
            treeview.TermViewControl.setTermSet(this.Page.Request.Form[termset]);
            treeview.TermViewControl.setTerm(this.Page.Request.Form[term]);
            treeview.TermViewControl.setPostbackValue((this.Page.Request.Form[doPostback] == "on"));
            treeview.TermViewControl.clearJsonTree();
        }

        /// <summary>
        /// Both are empty because RenderToolPart reads the web part's properties, or the posted
        /// form, on every render, so the pane holds no state to sync or roll back.
        /// </summary>
        public override void SyncChanges()
        {
        }

        public override void CancelChanges()
        {
        }

        protected override void RenderToolPart(System.Web.UI.HtmlTextWriter output)
        {
            //render the html for the toolpart
            TermTreeView wp = (TermTreeView)this.ParentToolPane.SelectedWebPart;

            string doPostbackText = Microsoft.SharePoint.Utilities.SPUtility.GetLocalizedString("$Resources:grasp_term_treeview_webpart_do_postback_on_select", "TermManager", SPContext.Current.Web.Language);
            string groupLabel = Microsoft.SharePoint.Utilities.SPUtility.GetLocalizedString("$Resources:grasp_term_treeview_webpart_groupname_label", "TermManager", SPContext.Current.Web.Language);
            string allNotDefinedText = Microsoft.SharePoint.Utilities.SPUtility.GetLocalizedString("$Resources:grasp_term_treeview_webpart_all_setting", "TermManager", SPContext.Current.Web.Language);
            string termstoreText = Microsoft.SharePoint.Utilities.SPUtility.GetLocalizedString("$Resources:grasp_term_treeview_webpart_termstore", "TermManager", SPContext.Current.Web.Language);
            string groupText = Microsoft.SharePoint.Utilities.SPUtility.GetLocalizedString("$Resources:grasp_term_treeview_webpart_group", "TermManager", SPContext.Current.Web.Language);
            string termsetText = Microsoft.SharePoint.Utilities.SPUtility.GetLocalizedString("$Resources:grasp_term_treeview_webpart_termset", "TermManager", SPContext.Current.Web.Language);
            string termText = Microsoft.SharePoint.Utilities.SPUtility.GetLocalizedString("$Resources:grasp_term_treeview_webpart_term", "TermManager", SPContext.Current.Web.Language);
            string filterText = Microsoft.SharePoint.Utilities.SPUtility.GetLocalizedString("$Resources:grasp_term_treeview_webpart_filter", "TermManager", SPContext.Current.Web.Language);

            output.Write("<div style=\"margin-top: 10px;\">");
            output.Write(filterText + "<br /><input type='text' name=\"" + filtervariable + "\" id='grasp_treeview_webpart_filter_variable_name' value=\"" + Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(wp.FilterVariable) + "\" style=\"width: 100%\"/>");
            output.Write("</div>");

            output.Write("<div>");
            bool isChecked = wp.DoPostbackOnSelect;
            // An unchecked box is missing from the form, so the term store field, which this pane
            // writes on every render, is used to tell that the form was posted. Only then does the
            // posted checkbox state override the saved one.
            if (this.Page.Request.Form[termstore] != null)
                isChecked = (this.Page.Request.Form[doPostback] == "on");
            string isCheckedAttr = (isChecked ? "checked=\"checked\"" : "");
            output.Write("<input style=\"margin-top: 10px;\" type='checkbox' name=\"" + doPostback + "\" id='grasp_term_treeview_do_postback_on_select' " + isCheckedAttr + ">" + doPostbackText + "</input>");
            output.Write("</div>");

            // Each value prefers what was just posted over the saved property. After a drop-down
            // posts back, the pane therefore shows the unsaved choice.
            string termstoreValue = wp.TermStore;
            if (this.Page.Request.Form[termstore] != null)
                termstoreValue = this.Page.Request.Form[termstore];
            string groupValue = wp.Group;
            if (this.Page.Request.Form[group] != null)
                groupValue = this.Page.Request.Form[group];
            string termsetValue = wp.TermSet;
            if (this.Page.Request.Form[termset] != null)
                termsetValue = this.Page.Request.Form[termset];
            string termValue = wp.Term;
            if (this.Page.Request.Form[term] != null)
                termValue = this.Page.Request.Form[term];

            //TermStore
            TaxonomySession txSession = new TaxonomySession(SPContext.Current.Site);
            output.Write("<div style=\"margin-top: 10px;\">");
            // __doPostBack on change makes the server re-render the pane, so the dependent lists
            // below follow the new choice.
            output.Write(termstoreText + "<br /><select name=\"" + termstore + "\" id='grasp_treeview_webpart_termstore' onchange='javascript: __doPostBack();' style=\"width: 100%\">");
            if (txSession.TermStores.Count == 0)
            {
                // With no term store, the select is closed empty and the div is closed after a
                // message. Nothing further is rendered.
                output.Write("</select>No termstore available!</div>");
            }
            else
            {
                // If no store is stored or posted, or the value is the empty GUID, the first
                // store's id is used so that one option is marked selected.
                if (termstoreValue == null || termstoreValue.Equals(Guid.Empty.ToString()))
                {
                    termstoreValue = txSession.TermStores[0].Id.ToString();
                }

                // Inside this loop, termstore is the TermStore loop variable and hides the field
                // that holds the form name.
                foreach (TermStore termstore in txSession.TermStores)
                {
                    string selected = (termstoreValue.Equals(termstore.Id.ToString()) ? "selected=\"true\"":"");
                    output.Write("<option name=\"" + Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(termstore.Name) + "\" value=\"" + Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(termstore.Id.ToString()) + "\" " + selected + ">" + Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(termstore.Name) + "</option>");
                }
                output.Write("</select>");
                output.Write("</div>");

                // A saved id that matches no store leaves no option marked selected. The browser
                // then shows the first option, which agrees with this fallback to the first store.
                TermStore mTermStore = txSession.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termstoreValue));

                if (mTermStore == null)
                {
                    mTermStore = txSession.TermStores[0];
                }

                //Group
                output.Write("<div style=\"margin-top: 10px;\">");
                output.Write(groupText + "<br /><select name=\"" + group + "\" id='grasp_treeview_webpart_group' onchange='javascript: __doPostBack();' style=\"width: 100%\">");
                // An unset group becomes the localized "all" text. No group id equals that text,
                // so no group option is selected and the "all" option, listed first, is shown.
                if (groupValue == null || groupValue.Equals(Guid.Empty.ToString()))
                {
                    groupValue = allNotDefinedText;
                }

                // The "all" option posts the empty GUID, which the next render maps back to the
                // "all" text.
                output.Write("<option name=\"" + allNotDefinedText + "\" value=\"" + Guid.Empty.ToString() + "\">" + allNotDefinedText + "</option>");
                foreach (Group g in mTermStore.Groups)
                {
                    string selected = (groupValue.Equals(g.Id.ToString()) ? "selected=\"true\"" : "");
                    output.Write("<option name=\"" + Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(g.Name) + "\" value=\"" + Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(g.Id.ToString()) + "\" " + selected + ">" + Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(g.Name) + "</option>");
                }
                output.Write("</select>");
                output.Write("</div>");

                // mGroup is null when "all" is chosen, and then the term set list holds only its
                // "all" option.
                Group mGroup = mTermStore.Groups.FirstOrDefault(x => x.Id.ToString().Equals(groupValue));

                //TermSet
                output.Write("<div style=\"margin-top: 10px;\">");
                output.Write(termsetText + "<br /><select name=\"" + termset + "\" id='grasp_treeview_webpart_termset' onchange='javascript: __doPostBack();' style=\"width: 100%\">");
                if (termsetValue == null || termsetValue.Equals(Guid.Empty.ToString()))
                {
                    termsetValue = allNotDefinedText;
                }

                output.Write("<option name=\"" + allNotDefinedText + "\" value=\"" + Guid.Empty.ToString() + "\">" + allNotDefinedText + "</option>");

                if (mGroup != null)
                {
                    foreach (TermSet set in mGroup.TermSets)
                    {
                        string termsetSelected = (termsetValue.Equals(set.Id.ToString()) ? "selected=\"true\"" : "");
                        output.Write("<option name=\"" + Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(set.Name) + "\" value=\"" + Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(set.Id.ToString()) + "\" " + termsetSelected + ">" + Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(set.Name) + "</option>");
                    }
                }
                output.Write("</select>");
                output.Write("</div>");

                // The term box is disabled while no group is chosen. For example, a group posted
                // as 00000000-0000-0000-0000-000000000000 gives groupValue equal to the "all"
                // text, a null mGroup and this attribute. Browsers do not submit disabled fields,
                // so ApplyChanges then reads null for the term.
                string termTextboxDisabled = (groupValue == allNotDefinedText ? "disabled=\"true\"" : "");

                output.Write("<div style=\"margin-top: 10px;\">");
                output.Write(string.Format("{0}<br /><input type='text' name=\"{1}\" id='grasp_treeview_webpart_term' value=\"{2}\" style=\"width: 100%\" {3}/>",
                                termText, term, Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(termValue), termTextboxDisabled));
                output.Write("</div>");
            }
        }
    }
}
