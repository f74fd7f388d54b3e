/*
 * Registers the project's client scripts and stylesheets on SharePoint pages, choosing extra
 * tree-view and dialog assets by matching the request URL against known page names. During the
 * page's Init it injects hidden import-dialog markup, hides the term-store import menu entry on
 * lists without the OntologyMetadata content type, and emits a script that copies localized
 * resource strings into TERMMANAGER.lang. When a postback targets LoadTermsIntoTriplestore,
 * Page_Load runs the import before any asset registration. The import parses a comma-separated
 * event argument, checks edit permission, and runs a TBX or SKOS/RDF importer with elevated
 * privileges. The outcome is reported through a status bar control added to this control.
 */
extern alias rdf;
using System;
using System.Collections.Generic;
using System.Web.Services;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web;
using System.Web.UI.HtmlControls;

namespace TermManager.ControlTemplates.TermManager
{
    public class AdditionalHead : UserControl
    {
        /// <summary>
        /// Reads ten comma-separated fields from the postback argument, at indexes 0 to 9: method,
        /// item id, list GUID, five import flags, term store name and group name. A term store or
        /// group name that contains a comma shifts the fields after it. Every outcome, whether
        /// denial, success or error, is shown as a SPPageStatusSetter added to this control's
        /// children.
        /// </summary>
        private void runMenuCommands()
        {
            String message = this.Page.Request["__EVENTARGUMENT"];
            String[] param = message.Split(',');
            String method = param[0];
            // Convert.ToInt32 throws FormatException on non-numeric text, and Boolean.Parse
            // accepts only "true" or "false", in any letter case. Neither is caught here.
            int itemId = Convert.ToInt32(param[1]);
            String listGuid = param[2];
            bool ignoreConstraints = Boolean.Parse(param[3]);
            bool moveTerms = Boolean.Parse(param[4]);
            bool deleteObsoleteTerms = Boolean.Parse(param[5]);
            bool deleteManuallyCreatedTerms = Boolean.Parse(param[6]);
            bool deleteObsoleteLabels = Boolean.Parse(param[7]);
            String termStoreName = param[8];
            SPWeb web = SPContext.Current.Web;
            SPList list = web.Lists.GetList(new Guid(listGuid), true);
            SPListItem item = list.GetItemById(itemId);
            // The marker value becomes an empty group name, and that empty name is what the
            // importer receives.
            String termStoreGroupName = "__createnew__".Equals(param[9]) ? "" : param[9];

            // the import runs elevated, so only a user who may edit the item may start it
            if (!item.DoesUserHavePermissions(SPBasePermissions.EditListItems))
            {
                // Returning here means the elevated import below is never reached for a user
                // without edit rights on this item.
                SPPageStatusSetter denied = new SPPageStatusSetter();
                denied.AddStatus("Grasp", "Error: You need the right to edit this item to import it into the term store.", SPPageStatusColor.Red);
                this.Controls.Add(denied);
                return;
            }

            // Only "load" is acted on. Any other method value ends after the permission check and
            // shows nothing.
            if (method.Equals("load"))
            {
                // The delegate captures the item, the flags and the names parsed above, and it
                // runs under the elevated identity.
                SPSecurity.CodeToRunElevated importTerms = delegate()
                {
                    // A fresh SPSite is opened inside the elevated delegate because objects taken
                    // from SPContext keep the caller's rights. Reusing the current zone keeps the
                    // site's URLs in line with the request.
                    using (SPSite site = new SPSite(SPContext.Current.Site.ID, SPContext.Current.Site.Zone))
                    {
                        try
                        {
                            bool isTBX = false;
                            // The extension is lower-cased so that ".TBX" and ".tbx" both match. A
                            // ".tbx" extension forces the TBX importer, the listed RDF
                            // serializations force the SKOS importer, and any other extension is
                            // decided by TBXImporter.isTBXformat on the file itself.
                            String fileExtension = rdf::VDS.RDF.MimeTypesHelper.GetTrueFileExtension(item.File.Name).ToLower();

                            if (fileExtension.Equals(".tbx"))
                            {
                                isTBX = true;
                            }
                            else if (fileExtension.Equals(".rdf") || fileExtension.Equals(".rdfs") || fileExtension.Equals(".skos") ||
                            fileExtension.Equals(".owl") || fileExtension.Equals(".nt") || fileExtension.Equals(".n3") || fileExtension.Equals(".trix") ||
                            fileExtension.Equals(".trig") || fileExtension.Equals(".ttl"))
                            {
                                isTBX = false;
                            }
                            else
                            {
                                isTBX = Grasp.ServiceLibrary.Data.TBXImporter.isTBXformat(item.File);
                            }

                            

                            Grasp.ServiceLibrary.Data.TermImporter importer = null;
                            if (isTBX)
                            {
                                importer = new Grasp.ServiceLibrary.Data.TBXImporter(termStoreName, termStoreGroupName);
                            }
                            else
                            {
                                importer = new Grasp.ServiceLibrary.Data.SkosImporter(termStoreName, termStoreGroupName);
                            }
                            // Both importers share the TermImporter base, so one call passes the
                            // elevated site, the item and the five flags in their parsed order.
                            importer.updateTaxonomy(site, item, ignoreConstraints, moveTerms, deleteObsoleteTerms, deleteManuallyCreatedTerms, deleteObsoleteLabels);


                            SPPageStatusSetter status = new SPPageStatusSetter();

                            // Success is reported only when the importer collected no error
                            // messages.
                            if (importer.ErrorMessages.Count == 0)
                            {
                                String msg = "Terms successfully imported!";
                                status.AddStatus("Grasp", msg, SPPageStatusColor.Green);
                            }
                            else
                            {

                                string[] messages;
                                // At most the first five messages are shown. For example, with 8
                                // errors, messages 0 to 4 are joined with HTML line breaks,
                                // followed by "8 errors occured in total".
                                if (importer.ErrorMessages.Count > 5)
                                {
                                    messages = new string[5];
                                    Array.Copy(importer.ErrorMessages.ToArray(), messages, 5);
                                }
                                else
                                {
                                    messages = importer.ErrorMessages.ToArray();
                                }
                                String msg = "Error: " + String.Join("<br>\n", messages) + "<br>\n" + importer.ErrorMessages.Count + " errors occured in total. Please take a look in the log for details.";
                                status.AddStatus("Grasp", msg, SPPageStatusColor.Red);
                            }

                            this.Controls.Add(status);
                        }
                        catch (Exception e)
                        {
                            // An exception from the format check or the importer is caught here
                            // inside the elevated code, so the outer handlers below never see it.
                            SPPageStatusSetter status = new SPPageStatusSetter();
                            String msg = "Error: " + e.Message;
                            status.AddStatus("Grasp", msg, SPPageStatusColor.Red);
                            this.Controls.Add(status);
                        }

                    }
                };
                // Only exceptions that escape the delegate reach these handlers, such as those
                // thrown while opening the elevated SPSite outside the inner try.
                try
                {
                    SPSecurity.RunWithElevatedPrivileges(importTerms);
                }
                catch (UnauthorizedAccessException e)
                {
                    SPPageStatusSetter status = new SPPageStatusSetter();
                    String msg = "Error: You don't have access to the global term store. Please configure accordingly in Central Administration. " + e.Message;
                    status.AddStatus("Grasp", msg, SPPageStatusColor.Red);
                    this.Controls.Add(status);
                }
                catch (ArgumentException e)
                {
                    SPPageStatusSetter status = new SPPageStatusSetter();
                    String msg = "Error: " + e.Message;
                    status.AddStatus("Grasp", msg, SPPageStatusColor.Red);
                    this.Controls.Add(status);
                }
            }

        }
        // **************************************
        // LOAD SETTINGS
        // **************************************
        protected void Page_Load(object sender, EventArgs e)
        {
            // The import runs first, on the same postback, before any scripts are registered.
            if (this.Page.Request["__EVENTTARGET"] == "LoadTermsIntoTriplestore")
            {
                runMenuCommands();
            }
            // ClientScriptManager skips a type and key pair that is already registered. The later
            // dynatree jquery.cookie registrations reuse this key, so they add nothing after this
            // one.
            this.Page.ClientScript.RegisterClientScriptInclude("jquery", "/~/_layouts/15/TermManager/Scripts/jquery-1.8.3.min.js");
            this.Page.ClientScript.RegisterClientScriptInclude("helper", "/~/_layouts/15/TermManager/Scripts/helper.js");
            this.Page.ClientScript.RegisterClientScriptInclude("jquery.url", "/~/_layouts/15/TermManager/Scripts/jquery.url-2.2.1.js");
            this.Page.ClientScript.RegisterClientScriptInclude("jquery.json", "/~/_layouts/15/TermManager/Scripts/jquery.json-2.4.min.js");
            this.Page.ClientScript.RegisterClientScriptInclude("jquery.cookie", "/~/_layouts/15/TermManager/Scripts/jquery.cookie-1.4.js");
            
            

            Uri uri=HttpContext.Current.Request.Url;
            String siteUrl=SPContext.Current.Site.Url;

            //Inlcude JS and CSS in all pages (but not in TermPickerDialog - hier kommt's zu Fehlern)

            if (!uri.AbsoluteUri.Contains("/TermStoreParentOrChildSelectDialog.aspx"))
            {
                this.Page.ClientScript.RegisterClientScriptInclude("dialogs.js", "/~/_layouts/15/TermManager/Scripts/dialogs.js");          
            }

            // add tree view css and js:
            if (uri.AbsoluteUri.ToLower().Contains("/fldnew.aspx") || uri.AbsoluteUri.ToLower().Contains("/fldnewex.aspx") || uri.AbsoluteUri.ToLower().Contains("/fldeditex.aspx"))
            {
                this.Page.ClientScript.RegisterClientScriptInclude("jquery-ui.custom", "/~/_layouts/15/TermManager/Scripts/dynatree/jquery-ui.custom.js");
                this.Page.ClientScript.RegisterClientScriptInclude("jquery.cookie", "/~/_layouts/15/TermManager/Scripts/dynatree/jquery.cookie.js");
                this.Page.ClientScript.RegisterClientScriptInclude("jquery.dynatree", "/~/_layouts/15/TermManager/Scripts/dynatree/jquery.dynatree.js");
                this.Page.ClientScript.RegisterClientScriptInclude("jquery.dynatree_init", "/~/_layouts/15/TermManager/Scripts/termtreeview_webpart.js");
                this.Page.ClientScript.RegisterClientScriptInclude("edit_mmd_property", "/~/_layouts/15/TermManager/Scripts/edit_mmd_property.js");
                // Stylesheets are registered with paths built from the site collection URL, while
                // the scripts use the "/~/" prefix.
                Microsoft.SharePoint.WebControls.CssRegistration.Register(siteUrl + "/_layouts/15/TermManager/Css/tm_termtreeview.css");
                Microsoft.SharePoint.WebControls.CssRegistration.Register(siteUrl + "/_layouts/15/TermManager/Scripts/dynatree/ui.dynatree.css");
                Microsoft.SharePoint.WebControls.CssRegistration.Register(siteUrl + "/_layouts/15/TermManager/Scripts/dynatree/jquery-ui-autocomplete.css");                             
            }

            //Add jQuery to termstoremanger.aspx
            if (uri.AbsoluteUri.Contains("/termstoremanager.aspx") || uri.AbsoluteUri.Contains("/TermStoreParentOrChildSelectDialog.aspx") || uri.AbsoluteUri.Contains("/TermManager/TermTreeBrowser.aspx"))
            {
                if (uri.AbsoluteUri.Contains("/termstoremanager.aspx"))
                {
                    this.Page.ClientScript.RegisterClientScriptInclude("termstore_manage_ca", "/~/_layouts/15/TermManager/Scripts/termstore_manage_ca.js");
                }                

                if (uri.AbsoluteUri.Contains("/TermStoreParentOrChildSelectDialog.aspx"))
                {
                    //add jquery and jquery-ui because it's not automatically added in TermStoreParentOrChildSelectDialog.aspx
                    this.Page.ClientScript.RegisterClientScriptInclude("jquery-ui.custom", "/~/_layouts/15/TermManager/Scripts/dynatree/jquery-ui.custom.js");
                    this.Page.ClientScript.RegisterClientScriptInclude("jquery.cookie", "/~/_layouts/15/TermManager/Scripts/dynatree/jquery.cookie.js");
                    this.Page.ClientScript.RegisterClientScriptInclude("jquery.dynatree", "/~/_layouts/15/TermManager/Scripts/dynatree/jquery.dynatree.js");
                    this.Page.ClientScript.RegisterClientScriptInclude("jquery.dynatree_init", "/~/_layouts/15/TermManager/Scripts/termtreeview_webpart.js");
                    this.Page.ClientScript.RegisterClientScriptInclude("select_terms_dialog_ca", "/~/_layouts/15/TermManager/Scripts/select_terms_dialog_ca.js");
                    
                    Microsoft.SharePoint.WebControls.CssRegistration.Register(siteUrl + "/_layouts/15/TermManager/Scripts/dynatree/ui.dynatree.css");
                    Microsoft.SharePoint.WebControls.CssRegistration.Register(siteUrl + "/_layouts/15/TermManager/Scripts/dynatree/jquery-ui-autocomplete.css");
                }
                Microsoft.SharePoint.WebControls.CssRegistration.Register(siteUrl + "/_layouts/15/TermManager/Css/tm_termtreeview.css");
            }

        }
        // **************************************
        // OVERRIDE INIT EVENT
        // **************************************
        protected override void OnInit(EventArgs e)
        {
            //register progress dialog
            Page.Init += delegate(object sender, EventArgs e_Init)
            {
                String url = SPContext.Current.Web.Url;

                String skosModal = @"<div id=""import_terms_dialog"" style=""display:none;"">
                        <input type=""checkbox"" name=""import_terms_dialog_cb1"" value=""import_terms_dialog_cb1"" id=""import_terms_dialog_cb1"">Checkbox1</input>
                        //TODO: implement dialog controls<br />
                        <input type=""button"" id=""import_terms_dialog_submitButton""  value=""Import"" />
                       </div>";

                // The hidden dialog div is placed in the header's parent container, next to the
                // head element rather than inside it.
                this.Page.Header.Parent.Controls.Add(new LiteralControl(skosModal));
                

                SPList list = SPContext.Current.List;

                if (list != null)
                {
                    // The indexer returns null when the list lacks the content type. Only then is
                    // the import menu entry hidden, and a page outside any list hides nothing.
                    if (list.ContentTypes["OntologyMetadata"] == null)
                    {
                        //remove "import term" menu
                        String msg = SPUtility.GetLocalizedString("$Resources:grasp_menu_upload_into_termstore", "TermManager", SPContext.Current.Web.Language);
                        // The CSS rule hides menu items whose text attribute equals the localized
                        // caption. For a caption X, it matches div.ms-MenuUIULItem[text="X"].
                        Page.Header.Controls.Add(new LiteralControl("<style>\r\ndiv.ms-MenuUIULItem[text=\"" + msg + "\"]\r\n{\r\ndisplay: none !important;\r\n}</style>"));
                    }
                }

                // Keys are resource ids, and values are their localized strings for the current
                // web's language.
                var langMap = new Dictionary<string, string>();

                addLangConstant(langMap, "grasp_tps_dialog_title");
                addLangConstant(langMap, "grasp_tps_parent_terms");
                addLangConstant(langMap, "grasp_change_button");
                addLangConstant(langMap, "grasp_tps_change_parents");
                addLangConstant(langMap, "grasp_custom_properties_tab");
                addLangConstant(langMap, "grasp_tps_change_children");
                addLangConstant(langMap, "grasp_tcs_dialog_title");
                addLangConstant(langMap, "grasp_tcs_child_terms");
                addLangConstant(langMap, "grasp_termstore_command_open_term");
                addLangConstant(langMap, "grasp_termstore_update_warning");
                addLangConstant(langMap, "grasp_custom_properties_property");
                addLangConstant(langMap, "grasp_custom_properties_value");
                addLangConstant(langMap, "grasp_termstore_command_export_group");
                addLangConstant(langMap, "grasp_termstore_command_export_termset");
                addLangConstant(langMap, "grasp_dialog_term_export_title");
                addLangConstant(langMap, "grasp_mmd_edit_warning");
                addLangConstant(langMap, "grasp_tps_related_terms");
                addLangConstant(langMap, "grasp_trs_change_related");
                addLangConstant(langMap, "grasp_trs_dialog_title");
                addLangConstant(langMap, "grasp_menu_upload_into_termstore");
                addLangConstant(langMap, "grasp_dialog_term_import_title");
                addLangConstant(langMap, "grasp_dialog_please_wait");
                addLangConstant(langMap, "grasp_dialog_term_importing");
                addLangConstant(langMap, "grasp_file_too_large");
                addLangConstant(langMap, "grasp_proceed");
                addLangConstant(langMap, "grasp_ok");
                addLangConstant(langMap, "grasp_cancel");
                addLangConstant(langMap, "grasp_term_treeview_webpart_termset");
                addLangConstant(langMap, "grasp_term_treeview_webpart_group");
                // This id is already in the map, and addLangConstant ignores the repeat instead of
                // letting Dictionary.Add throw.
                addLangConstant(langMap, "grasp_tps_parent_terms");
                addLangConstant(langMap, "grasp_tps_parent_term");
                addLangConstant(langMap, "grasp_mt_description");
                addLangConstant(langMap, "grasp_mt_synonyms");
                addLangConstant(langMap, "grasp_mt_synonym");
                addLangConstant(langMap, "grasp_treebrowser_title");
                addLangConstant(langMap, "grasp_tss_dialog_title");
                addLangConstant(langMap, "grasp_tr_dialog_title");
                addLangConstant(langMap, "grasp_l2_tagging_rules");
                addLangConstant(langMap, "grasp_l2_change_tagging_rules");
                addLangConstant(langMap, "grasp_no_multiple_values");
                addLangConstant(langMap, "grasp_dialog_synonyms_export_title");
                addLangConstant(langMap, "grasp_ee_import_not_supported");


                List<string> entries = new List<string>();

                foreach (string id in langMap.Keys)
                {
                    // Each entry becomes a JavaScript object property. Double quotes are escaped,
                    // line feeds become spaces, and carriage returns are dropped, so Say "Hi"
                    // followed by CR-LF and then "now" becomes Say \"Hi\" now.
                    entries.Add(id + " : \"" + langMap[id].Replace("\"","\\\"").Replace("\n", " ").Replace("\r","") + "\"");
                }

                //grasp_global_lang
                string lang = @"<script type=""text/javascript"">
                    var TERMMANAGER;
                    TERMMANAGER = TERMMANAGER || {};
                    TERMMANAGER.lang = TERMMANAGER.lang || {};
                    TERMMANAGER.lang_temp = {
                        " + string.Join(",\n", entries.ToArray()) + @" };
                   for (var c in TERMMANAGER.lang_temp) { 
                        TERMMANAGER.lang[c] = TERMMANAGER.lang_temp[c];
                   }</script>";

                // Registering under the fixed key "grasp_global_lang" emits the block once, even
                // if this code runs twice for the page.
                this.Page.ClientScript.RegisterClientScriptBlock(GetType(), "grasp_global_lang", lang);
            };
          

        }

        /// <summary>
        /// Looks up "$Resources:" plus the id in the TermManager resource file for the web's
        /// language. An id already present is left unchanged.
        /// </summary>
        private void addLangConstant(Dictionary<string, string> langMap, String id)
        {
            if(langMap.ContainsKey(id))
            {
                return;
            }

            langMap.Add(id, SPUtility.GetLocalizedString("$Resources:" + id, "TermManager", SPContext.Current.Web.Language));
        }

        // **************** END USERCONTROL ****************
    }
}
