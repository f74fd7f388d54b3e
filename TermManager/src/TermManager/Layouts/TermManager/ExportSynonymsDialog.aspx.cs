/*
 * Runs a SharePoint layouts dialog where a user picks term sets from the term stores, ties them to
 * a search service application proxy, and then either downloads their labels as a synonym CSV or
 * writes them into that proxy's search keywords. A term set is tied to a proxy by the custom
 * property "ssa_" plus the proxy Guid. On every request Page_Load rebuilds the basket list from
 * that property, so the property, not view state, decides what the basket holds. Page_Load also
 * rebuilds the cascading store, group and term set lists from the posted selections before ASP.NET
 * raises the button click handlers, which then read or change the freshly built lists.
 */
using Microsoft.Office.Server.Search.Administration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.Utilities;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace TermManager.Layouts.TermManager
{
    public class ExportSynonymsDialog : Microsoft.SharePoint.WebControls.LayoutsPageBase
    {
        /// <summary>
        /// Shows the access-denied message when a taxonomy call in Page_Load throws
        /// UnauthorizedAccessException.
        /// </summary>
        protected System.Web.UI.WebControls.Label error_label;

        protected System.Web.UI.WebControls.DropDownList ts_dialog_termstore_name;
        protected System.Web.UI.WebControls.DropDownList ts_dialog_group_name;
        /// <summary>
        /// Items carry the term set name as text and its Guid as value; the list is filled only
        /// once a group is selected.
        /// </summary>
        protected System.Web.UI.WebControls.ListBox ts_dialog_termsets_name;
        protected System.Web.UI.WebControls.Button tss_addtermset;
        protected System.Web.UI.WebControls.Button tss_removetermset;
        /// <summary>
        /// Each item's value is "&lt;term store Guid&gt;;&lt;term set Guid&gt;", which the remove,
        /// export and import code split on ';' to find the term set again.
        /// </summary>
        protected System.Web.UI.WebControls.ListBox tss_basket;
        /// <summary>
        /// Item values are proxy Guids; when no search application proxy exists, the single
        /// placeholder item carries Guid.Empty.
        /// </summary>
        protected System.Web.UI.WebControls.DropDownList ts_dialog_search_proxies;
        protected System.Web.UI.WebControls.Button tss_importsynonyms;
        protected System.Web.UI.WebControls.Button tss_downloadsynonyms;

        /// <summary>
        /// Status label for the keyword import: green on success, red with the exception message on
        /// failure.
        /// </summary>
        protected System.Web.UI.WebControls.Label tss_importsynonyms_status;
        

        public ExportSynonymsDialog()
        {
            // Registers the client script include just before rendering, on every request
            // including postbacks.
            PreRender += new EventHandler(WebPart_ClientScript_PreRender);
        }

        protected void Page_Load(object sender, System.EventArgs e)
        {
            var farm = SPFarm.Local;
            // Only the first proxy in the collection is read here, to tell whether any search
            // application proxy exists at all.
            var ssaServiceProxy = farm.ServiceProxies.GetValue<SearchQueryAndSiteSettingsServiceProxy>();
            var ssaServiceApp = (SearchServiceApplicationProxy)ssaServiceProxy.ApplicationProxies.FirstOrDefault();

            // List filling and AutoPostBack setup run only on the first request; on postbacks the
            // items come back from view state.
            if (!IsPostBack)
            {
                // add all available search service applications to the search proxies select
                if (ssaServiceApp == null)
                {
                    ts_dialog_search_proxies.Items.Add(new ListItem(" - no SSA installed - ", Guid.Empty.ToString()));
                }
                else
                {
                    foreach (SearchServiceApplicationProxy proxy in ssaServiceProxy.ApplicationProxies)
                    {
                        System.Web.UI.WebControls.ListItem item = new System.Web.UI.WebControls.ListItem(proxy.DisplayName, proxy.Id.ToString());
                        ts_dialog_search_proxies.Items.Add(item);
                    }
                }

                clearControls();
                // Changing the store, the group or the search proxy posts back so Page_Load can
                // rebuild the dependent lists; term set and basket selections are posted only by a
                // button.
                ts_dialog_termstore_name.AutoPostBack = true;
                ts_dialog_group_name.AutoPostBack = true;
                ts_dialog_termsets_name.AutoPostBack = false;
                tss_basket.AutoPostBack = false;
                ts_dialog_search_proxies.AutoPostBack = true;

                // Term store names are read under elevated privileges through a new SPSite opened
                // on the current site's ID and zone; each item gets the name as both text and
                // value.
                SPSecurity.CodeToRunElevated elevatedLoadTermstores = new SPSecurity.CodeToRunElevated(delegate ()
                {
                    using (var site = new SPSite(SPContext.Current.Site.ID, SPContext.Current.Site.Zone))
                    {
                        var taxonomySession = new TaxonomySession(site);

                        foreach (var termstore in taxonomySession.TermStores)
                        {
                            ts_dialog_termstore_name.Items.Add(new ListItem(termstore.Name));
                        }
                    }
                });
                SPSecurity.RunWithElevatedPrivileges(elevatedLoadTermstores);
            }

            // Click handlers are attached on every request, postbacks included, because delegates
            // added in code are not kept between requests and the button events are raised after
            // Page_Load.
            tss_addtermset.Click += new System.EventHandler(tss_addtermset_handler);
            tss_removetermset.Click += new System.EventHandler(tss_removetermset_handler);
            tss_downloadsynonyms.Click += new System.EventHandler(tss_downloadsynonyms_handler);
            tss_importsynonyms.Click += new System.EventHandler(tss_importsynonyms_handler);

            try
            {
                // The posted selections are read before the lists are cleared below, because
                // clearing the items would lose which ones were selected.
                var termstore_name = ts_dialog_termstore_name.SelectedValue;
                var group_name = ts_dialog_group_name.SelectedValue;
                // Copies the selected items into an array sized by the count of selected indices;
                // for example, indices 0 and 2 of a three-item list give a two-element array.
                var selectedTermSets = new ListItem[ts_dialog_termsets_name.GetSelectedIndices().Count()];
                int k = 0;
                foreach (var selectedIndex in ts_dialog_termsets_name.GetSelectedIndices())
                {
                    selectedTermSets[k++] = ts_dialog_termsets_name.Items[selectedIndex];
                }

                var selectedBasket = new ListItem[tss_basket.GetSelectedIndices().Count()];
                int j = 0;
                foreach (var selectedIndex in tss_basket.GetSelectedIndices())
                {
                    selectedBasket[j++] = tss_basket.Items[selectedIndex];
                }
                
                var site = SPContext.Current.Site;
                var taxonomySession = new TaxonomySession(site);
                // The basket is rebuilt from scratch: every term set in any store that carries the
                // custom property "ssa_" plus the selected proxy value is listed, so switching
                // proxies shows that proxy's term sets.
                tss_basket.Items.Clear();
                foreach (TermStore termstore in taxonomySession.TermStores)
                {
                    var termsetCol = termstore.GetTermSetsWithCustomProperty("ssa_" + ts_dialog_search_proxies.SelectedValue);
                    foreach (var termset in termsetCol)
                    {
                        tss_basket.Items.Add(new ListItem(termset.Name, String.Format("{0};{1}", termstore.Id.ToString(), termset.Id.ToString())));
                    }
                }

                // Re-selects basket items by value after the rebuild; items that no longer carry
                // the property are not found and stay absent.
                foreach (ListItem currSelectedListItem in selectedBasket)
                {
                    ListItem basketItem = tss_basket.Items.FindByValue(currSelectedListItem.Value);
                    if (basketItem != null)
                    {
                        basketItem.Selected = true;
                    }
                }

                // Groups and term sets are loaded with elevated privileges, unlike the basket
                // query above, which runs as the current user.
                SPSecurity.RunWithElevatedPrivileges(delegate ()
                {
                    using (var elevatedSite = new SPSite(SPContext.Current.Site.ID, SPContext.Current.Site.Zone))
                    {
                        var elevatedTaxonomySession = new TaxonomySession(elevatedSite);
                        ts_dialog_group_name.Items.Clear();
                        string pleaseSelect = SPUtility.GetLocalizedString("$Resources:grasp_please_select", "TermManager", SPContext.Current.Web.Language);

                        ts_dialog_group_name.Items.Add(pleaseSelect);
                        // The store dropdown is still on the placeholder, so only the placeholder
                        // group is shown and the term sets are cleared.
                        if (pleaseSelect == termstore_name)
                        {
                            ts_dialog_group_name.SelectedIndex = 0;
                            ts_dialog_termsets_name.Items.Clear();
                        }
                        else
                        {
                            // IndexOf matches a ListItem by both text and value; store items were
                            // added by name alone, so a new ListItem built from the posted name
                            // matches.
                            ts_dialog_termstore_name.SelectedIndex = ts_dialog_termstore_name.Items.IndexOf(new ListItem(termstore_name));
                            var termstore = elevatedTaxonomySession.TermStores.FirstOrDefault(x => x.Name.Equals(termstore_name));

                            foreach (Group group in termstore.Groups)
                            {
                                ts_dialog_group_name.Items.Add(new ListItem(group.Name));
                            }
                            // Restores the posted group if it exists in this store; otherwise
                            // IndexOf gives -1, which clears the selection, and the check below
                            // leaves the term set list empty.
                            ts_dialog_group_name.SelectedIndex = ts_dialog_group_name.Items.IndexOf(new ListItem(group_name));
                        }
                        ts_dialog_termsets_name.Items.Clear();
                        // Term sets are listed only once a real group of the store now chosen is
                        // selected (the old group is still posted right after the store changes);
                        // otherwise the list stays empty.
                        if (ts_dialog_group_name.Items.IndexOf(new ListItem(group_name)) > 0)
                        {
                            var termstore = elevatedTaxonomySession.TermStores.FirstOrDefault(x => x.Name.Equals(termstore_name));
                            // Groups are matched by name; First expects the name taken from the
                            // dropdown to exist in the store.
                            var group = termstore.Groups.First(x => x.Name.Equals(group_name));

                            foreach (var termset in group.TermSets)
                            {
                                ts_dialog_termsets_name.Items.Add(new ListItem(termset.Name, termset.Id.ToString()));
                            }

                            // Re-selects previously selected term sets by their Guid value.
                            foreach (ListItem currSelectedListItem in selectedTermSets)
                            {
                                ListItem termsetItem = ts_dialog_termsets_name.Items.FindByValue(currSelectedListItem.Value);
                                if (termsetItem != null)
                                {
                                    termsetItem.Selected = true;
                                }
                            }
                        }
                    }
                });
            }
            catch (UnauthorizedAccessException)
            {
                // Any UnauthorizedAccessException from the taxonomy calls above lands here; the
                // message is shown and the store dropdown is hidden.
                error_label.ForeColor = Color.Red;
                error_label.Text = "You don't have access to the termstore. Please authorize accordingly.";
                ts_dialog_termstore_name.Visible = false;
            }

        }

        /// <summary>
        /// Resets the store and group lists to the localized placeholder alone and empties the term
        /// set list; it is called only on the first request, before the store names are appended.
        /// </summary>
        private void clearControls()
        {
            string pleaseSelect = SPUtility.GetLocalizedString("$Resources:grasp_please_select", "TermManager", SPContext.Current.Web.Language);
            ts_dialog_termstore_name.Items.Clear();
            ts_dialog_termstore_name.Items.Add(pleaseSelect);
            ts_dialog_group_name.Items.Clear();
            ts_dialog_group_name.Items.Add(pleaseSelect);
            ts_dialog_termsets_name.Items.Clear();
        }

        void WebPart_ClientScript_PreRender(object sender, EventArgs e)
        {
            Page.ClientScript.RegisterClientScriptInclude("export_synonyms",
                "/~/_layouts/15/TermManager/Scripts/export_synonyms.js");
        }

        /// <summary>
        /// Removes the selected term sets from the basket and deletes their "ssa_" property for the
        /// selected proxy, so Page_Load stops listing them on later requests.
        /// </summary>
        public void tss_removetermset_handler(object sender, EventArgs e)
        {
            var ssa_id = ts_dialog_search_proxies.SelectedValue;
            var site = SPContext.Current.Site;
            var taxonomySession = new TaxonomySession(site);
            // The indices are taken before the loop so the same items can be removed from the list
            // afterwards.
            var selectedIndices = tss_basket.GetSelectedIndices();

            foreach (ListItem item in tss_basket.Items)
            {
                // Keep not selected items in the basket
                if (!item.Selected) continue;
                string[] values = item.Value.Split(';');
                string tsId = values[0];
                string tsetId = values[1];

                // Items whose store or term set can no longer be found are skipped for the
                // property delete but are still removed from the list below.
                var termstore = taxonomySession.TermStores.FirstOrDefault(x => x.Id.ToString() == tsId);
                if (termstore == null) continue;
                var termSet = termstore.GetTermSet(new Guid(tsetId));
                if (termSet == null) continue;
                termSet.DeleteCustomProperty("ssa_" + ssa_id);
                // Changes are committed once per term set, each as its own store commit.
                termstore.CommitAll();
            }

            // Removal runs from the highest index down, so removing one item does not shift the
            // items still to be removed; with selected indices 1 and 3, item 3 goes first, then
            // item 1.
            for (int index = selectedIndices.Count() - 1; index >= 0; index--)
            {
                tss_basket.Items.RemoveAt(selectedIndices[index]);
            }
        }

        /// <summary>
        /// Adds each selected term set of the chosen store to the basket and sets its property
        /// "ssa_" plus the proxy Guid to "true", which is what the GetTermSetsWithCustomProperty
        /// query in Page_Load looks for.
        /// </summary>
        public void tss_addtermset_handler(object sender, EventArgs e)
        {
            var ssa_id = ts_dialog_search_proxies.SelectedValue;
            var site = SPContext.Current.Site;
            var taxonomySession = new TaxonomySession(site);
            // The store is found by the name in the dropdown; if the placeholder is selected, no
            // store matches and nothing is added.
            var termstore = taxonomySession.TermStores.FirstOrDefault(x => x.Name == ts_dialog_termstore_name.SelectedValue);
            if (termstore == null) return;

            foreach (ListItem item in ts_dialog_termsets_name.Items)
            {
                if (!item.Selected) continue;
                TermSet termSet;
                // An item value that is not a valid Guid makes the Guid constructor throw, and
                // that item is skipped.
                try { 
                termSet = termstore.GetTermSet(new Guid(item.Value));
                }
                catch
                {
                    continue;
                }
                if (termSet == null) continue;
                var basketItem = new ListItem(termSet.Name, String.Format("{0};{1}", termstore.Id.ToString(), termSet.Id.ToString()));

                // Contains compares text and value, so a term set already in the basket is not
                // added twice, though its property is still set and committed again.
                if (!tss_basket.Items.Contains(basketItem)) tss_basket.Items.Add(basketItem);

                termSet.SetCustomProperty("ssa_" + ssa_id, "true");
                termstore.CommitAll();
            }
        }

        /// <summary>
        /// Sends the synonym CSV of every basket term set as a file download named after the
        /// selected proxy.
        /// </summary>
        public void tss_downloadsynonyms_handler(object sender, EventArgs e)
        {
            var ms = new MemoryStream();
            exportSynonymCSV(ms);
            // GetBuffer can return more bytes than were written, so decoding is limited to the
            // stream's Length.
            var str = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);

            Response.ContentType = "application/octet-stream";
            Response.Clear();
            var selected_text = ts_dialog_search_proxies.SelectedItem.Text;
            var fileName = selected_text.Replace(' ', '_');
            // The proxy name becomes the file name, with spaces and characters invalid in file
            // names turned into underscores; for example, "Search Service App" gives
            // "Search_Service_App.csv".
            foreach (var invalidchar in Path.GetInvalidFileNameChars()) fileName = fileName.Replace(invalidchar, '_');
            Response.AddHeader("Content-Disposition", "attachment; filename=" + fileName + ".csv");
            Response.Flush();
            Response.Write(str);
            Response.Flush();
            // Ending the response stops the page from rendering its markup after the CSV text.
            Response.End();
        }

        /// <summary>
        /// Writes the lines of every term set in the basket (all items, not only the selected ones)
        /// to the stream, followed by one closing CRLF.
        /// </summary>
        private void exportSynonymCSV(Stream stream)
        {
            var writer = new StreamWriter(stream, Encoding.UTF8);
            var site = SPContext.Current.Site;
            var taxonomySession = new TaxonomySession(site);

            foreach (ListItem item in tss_basket.Items)
            {
                string[] values = item.Value.Split(';');
                string tsId = values[0];
                string tsetId = values[1];

                var termstore = taxonomySession.TermStores.FirstOrDefault(x => x.Id.ToString() == tsId);
                var termSet = termstore.GetTermSet(new Guid(tsetId));

                if (termSet != null)
                {
                    exportSynonymCSV(writer, termSet);
                }
            }

            writer.Write("\r\n");
            // The writer buffers text; Flush moves it into the stream before the caller reads its
            // length and buffer.
            writer.Flush();
        }

        /// <summary>
        /// Writes one "label,synonym,language" line for each ordered pair of differing labels of a
        /// term that share a language.
        /// </summary>
        private void exportSynonymCSV(StreamWriter writer, TermSet tset)
        {
            // Maps each installed language's LCID to the part of its tag before the first hyphen;
            // for example, "en-US" becomes "en" and "de-DE" becomes "de", while a tag without a
            // hyphen is kept as it is.
            var installedLanguages = SPLanguageSettings.GetGlobalInstalledLanguages(15);

            Dictionary<int, string> languageTags = new Dictionary<int, string>();

            foreach (SPLanguage language in installedLanguages)
            {
                string lang = language.LanguageTag;
                if (lang.Contains("-"))
                {
                    lang = lang.Substring(0, lang.IndexOf("-"));
                }
                languageTags.Add(language.LCID, lang);
            }

            foreach (var currTerm in tset.GetAllTerms())
            {
                foreach(var label in currTerm.Labels)
                {
                    Func<Microsoft.SharePoint.Taxonomy.Label, bool> languageCheck = (x => x.Language == label.Language);
                    var sameLanguageLabels = currTerm.Labels.Where(languageCheck);
                    foreach (var synonym in sameLanguageLabels)
                    {
                        // Comparing values skips pairing a label with itself and with any other
                        // label of equal text.
                        if (!label.Value.Equals(synonym.Value))
                        {
                            // Commas inside labels become spaces because fields are not quoted.
                            // Each pair of different labels in one language is written both ways:
                            // labels A and B give "A,B" and "B,A". Indexing languageTags throws
                            // KeyNotFoundException for a label language not in the installed list.
                            string line = String.Format("{0},{1},{2}\r\n", label.Value.Replace(',', ' '), synonym.Value.Replace(',', ' '), languageTags[label.Language]);
                            writer.Write(line);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pushes the basket term sets into the search keywords of the proxy selected in the
        /// dropdown, for the current site collection's URL.
        /// </summary>
        private void importSynonymIntoSSA()
        {
            var farm = SPFarm.Local;
            var ssaServiceProxy = farm.ServiceProxies.GetValue<SearchQueryAndSiteSettingsServiceProxy>();
            var ssaServiceApp = (SearchServiceApplicationProxy)ssaServiceProxy.ApplicationProxies.FirstOrDefault(x => x.Id.ToString() == ts_dialog_search_proxies.SelectedValue);

            var keywords = new Keywords(ssaServiceApp, new Uri(SPContext.Current.Site.Url));
            var keywordColl = keywords.AllKeywords;

            var site = SPContext.Current.Site;
            var taxonomySession = new TaxonomySession(site);
            foreach (ListItem item in tss_basket.Items)
            {
                string[] values = item.Value.Split(';');
                string tsId = values[0];
                string tsetId = values[1];

                var termstore = taxonomySession.TermStores.FirstOrDefault(x => x.Id.ToString() == tsId);
                var termSet = termstore.GetTermSet(new Guid(tsetId));

                if (termSet != null)
                {
                    foreach (var term in termSet.GetAllTerms())
                    {
                        // Each term's keyword is the first label that is default for its language;
                        // every non-default label, whatever its language, becomes a synonym of it,
                        // and default labels of other languages are not added.
                        var mainTermLabel = term.Labels.First(x => x.IsDefaultForLanguage);
                        var synonymTermLabels = term.Labels.Where(x => !x.IsDefaultForLanguage);
                        foreach (var syn in synonymTermLabels)
                        {
                            string mainLabel = mainTermLabel.Value;
                            string synonym = syn.Value;
                            createSynonymAndKeyword(keywordColl, mainLabel, synonym);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Relies on the keyword and synonym indexers throwing ArgumentException for a missing
        /// entry. An existing keyword with an existing synonym is left as it is; an existing
        /// keyword without the synonym gets it added; a missing keyword is created with the current
        /// time as its start date, together with the synonym.
        /// </summary>
        private static void createSynonymAndKeyword(KeywordCollection keywordColl, string term, string synonym)
        {
            Keyword keyword;
            try
            {
                keyword = keywordColl[term];
                try
                {
                    // The lookup result is not used; the call only probes whether the synonym
                    // exists.
                    Synonym exists = keyword.Synonyms[synonym];
                }
                catch (ArgumentException)
                {
                    keyword.Synonyms.Create(synonym);
                }
            }
            catch (ArgumentException)
            {
                keyword = keywordColl.Create(term, DateTime.Now);
                keyword.Synonyms.Create(synonym);
            }
        }

        /// <summary>
        /// Runs the keyword import and reports the outcome in the status label; any exception is
        /// caught and its message shown in red.
        /// </summary>
        public void tss_importsynonyms_handler(object sender, EventArgs e)
        {
            try
            {
                importSynonymIntoSSA();
                tss_importsynonyms_status.ForeColor = Color.Green;
                tss_importsynonyms_status.Text = "Import successful!";
            }
            catch (Exception ex)
            {
                tss_importsynonyms_status.ForeColor = Color.Red;
                tss_importsynonyms_status.Text = ex.Message;
            }
        }
    }
}
