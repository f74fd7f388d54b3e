/*
 * Lets a user mark term sets from a SharePoint term store for one entity-extraction dictionary of
 * a chosen search service application proxy, then download the marked terms as a CSV file. Marking
 * is kept on each term set as a custom property whose key joins the chosen proxy and dictionary
 * type, so the basket list is rebuilt on every load by asking each term store for term sets
 * carrying that key. Page_Load fills the dropdowns on the first request, then on every request
 * rebuilds the group, term set and basket lists from the posted selections before the add, remove
 * and download click handlers run. Download walks the basket and writes each term's labels in the
 * chosen language.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.Office.Server.Search.Administration;
using Administration = Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Taxonomy;
using System.Web;
using Label = System.Web.UI.WebControls.Label;

namespace TermManager.Layouts.TermManager
{
    public partial class ExportEntityExtractionDialog : LayoutsPageBase
    {
        protected Label error_label;

        protected Literal Literal4;
        protected DropDownList ts_dialog_termstore_name;

        protected Literal Literal6;
        protected DropDownList ts_dialog_language;

        protected Literal Literal3;
        protected DropDownList ts_dialog_group_name;

        protected ListBox ts_dialog_termsets_name;

        protected Button tss_addtermset;
        protected Button tss_removetermset;

        protected ListBox tss_basket;

        protected Literal Literal1;
        protected DropDownList ts_dialog_dictionary_types;

        protected Literal Literal2;
        protected DropDownList ts_dialog_search_proxies;

        protected Button tss_import_dictionary;
        protected Button tss_download_dictionary;
        protected Label tss_import_dictionary_status;

        /// <summary>
        /// Each entry pairs the text shown in the dictionary type dropdown with the value that
        /// becomes part of the custom property key, and so picks which dictionary a term set is
        /// marked for.
        /// </summary>
        private static string[][] DICTIONARY_TYPES = new string[12][] {new string[] { "Word 1", "Microsoft.UserDictionaries.EntityExtraction.Custom.Word1" },
                                                                 new string[] { "Word 2", "Microsoft.UserDictionaries.EntityExtraction.Custom.Word2"},
                                                                 new string[] { "Word 3", "Microsoft.UserDictionaries.EntityExtraction.Custom.Word3"},
                                                                 new string[] { "Word 4", "Microsoft.UserDictionaries.EntityExtraction.Custom.Word4"},
                                                                 new string[] { "Word 5", "Microsoft.UserDictionaries.EntityExtraction.Custom.Word5"},
                                                                 new string[] { "Exact Word", "Microsoft.UserDictionaries.EntityExtraction.Custom.ExactWord1"},
                                                                 new string[] { "Word Part 1", "Microsoft.UserDictionaries.EntityExtraction.Custom.WordPart1"},
                                                                 new string[] { "Word Part 2", "Microsoft.UserDictionaries.EntityExtraction.Custom.WordPart2"},
                                                                 new string[] { "Word Part 3", "Microsoft.UserDictionaries.EntityExtraction.Custom.WordPart3"},
                                                                 new string[] { "Word Part 4", "Microsoft.UserDictionaries.EntityExtraction.Custom.WordPart4"},
                                                                 new string[] { "Word Part 5", "Microsoft.UserDictionaries.EntityExtraction.Custom.WordPart5"},
                                                                 new string[] { "Exact Word Part", "Microsoft.UserDictionaries.EntityExtraction.Custom.ExactWordPart1"}
                                                               };

        public ExportEntityExtractionDialog()
            : base()
        {

        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // searchProxy is only checked for null, to choose between listing every application
            // proxy of this service proxy and a single placeholder item.
            var serviceProxy = Administration.SPFarm.Local.ServiceProxies.GetValue<SearchQueryAndSiteSettingsServiceProxy>();

            var searchProxy = (SearchServiceApplicationProxy)serviceProxy.ApplicationProxies.FirstOrDefault();

            if (!IsPostBack)
            {
                if (searchProxy == null)
                {
                    ts_dialog_search_proxies.Items.Add(new ListItem(" - no SSA installed - ", Guid.Empty.ToString()));
                }
                else
                {
                    foreach (SearchServiceApplicationProxy proxy in serviceProxy.ApplicationProxies)
                    {
                        var proxyItem = new ListItem(proxy.DisplayName, proxy.Id.ToString());
                        ts_dialog_search_proxies.Items.Add(proxyItem);
                    }
                }


                foreach (string[] dictItem in DICTIONARY_TYPES)
                {
                    var dictTypeItem = new ListItem(dictItem[0], dictItem[1]);
                    ts_dialog_dictionary_types.Items.Add(dictTypeItem);
                }

                // selectedIndex stays 0, the first listed language, when no installed language
                // matches the web's language; counter tracks the position each language takes in
                // the dropdown.
                int selectedIndex = 0;
                var languages = SPLanguageSettings.GetGlobalInstalledLanguages(15);
                Dictionary<int, string> languagesAdded = new Dictionary<int, string>();
                int counter = 0;
                foreach (SPLanguage language in languages)
                {
                    ListItem item = new ListItem(language.LanguageTag, "" + language.LCID);
                    ts_dialog_language.Items.Add(item);
                    if (language.LCID == SPContext.Current.Web.Language)
                    {
                        selectedIndex = counter;
                    }
                    counter++;
                }

                // This runs after the languages are listed and before term stores are added, so
                // the localized placeholder sits at index 0 of the store and group lists, which
                // later checks against index 0 rely on.
                clearControls();

                ts_dialog_language.SelectedIndex = selectedIndex;  // selecting the current web language as default.

                // Store and group changes post back so Page_Load can rebuild the lists that depend
                // on them; the other lists keep their choices until a button posts.
                ts_dialog_termstore_name.AutoPostBack = true;
                ts_dialog_group_name.AutoPostBack = true;
                ts_dialog_termsets_name.AutoPostBack = false;
                tss_basket.AutoPostBack = false;

                ts_dialog_dictionary_types.AutoPostBack = false;
                ts_dialog_search_proxies.AutoPostBack = false;
                ts_dialog_language.AutoPostBack = false;

                // Store names are listed under elevated privileges, and each item's text doubles
                // as its value, so later lookups match stores by name.
                SPSecurity.CodeToRunElevated code = delegate()
                {
                    using (SPSite elevatedSite = new SPSite(SPContext.Current.Site.ID, SPContext.Current.Site.Zone))
                    {
                        TaxonomySession session = new TaxonomySession(elevatedSite);
                        foreach (TermStore ts in session.TermStores)
                        {
                            ts_dialog_termstore_name.Items.Add(new ListItem(ts.Name));
                        }
                    }

                };
                SPSecurity.RunWithElevatedPrivileges(code);
            }

            // Handlers are attached on every request because ASP.NET raises button click events
            // after Load; without this a posted click would reach no handler.
            tss_addtermset.Click += new EventHandler(tss_addtermset_handler);
            tss_removetermset.Click += new EventHandler(tss_removetermset_handler);
            tss_download_dictionary.Click += new EventHandler(tss_download_dictionary_handler);

            try
            {
                // Posted selections are captured first, because the lists below are cleared and
                // refilled and their selections are then restored by value.
                string termstore_name = ts_dialog_termstore_name.SelectedValue;
                string group_name = ts_dialog_group_name.SelectedValue;
                var selectedTermSets = new ListItem[ts_dialog_termsets_name.GetSelectedIndices().Count()];
                int counter = 0;
                foreach (int selectedIndex in ts_dialog_termsets_name.GetSelectedIndices())
                {
                    selectedTermSets[counter++] = ts_dialog_termsets_name.Items[selectedIndex];
                }

                var selectedBasket = new ListItem[tss_basket.GetSelectedIndices().Count()];
                counter = 0;
                foreach (int selectedIndex in tss_basket.GetSelectedIndices())
                {
                    selectedBasket[counter++] = tss_basket.Items[selectedIndex];
                }


                SPSecurity.CodeToRunElevated code = delegate()
                {
                    using (SPSite elevatedSite = new SPSite(SPContext.Current.Site.ID, SPContext.Current.Site.Zone))
                    {
                        TaxonomySession session = new TaxonomySession(elevatedSite);
                        TermStore ts;

                        String localized_please_select = SPUtility.GetLocalizedString("$Resources:grasp_please_select", "TermManager", SPContext.Current.Web.Language);

                        // The group list is rebuilt each time with the placeholder at index 0, so
                        // it always shows the groups of the store currently chosen.
                        ts_dialog_group_name.Items.Clear();
                        ts_dialog_group_name.Items.Add(localized_please_select);

                        if (localized_please_select == termstore_name)
                        {
                            ts_dialog_group_name.SelectedIndex = 0;
                            ts_dialog_termsets_name.Items.Clear();
                        }
                        else
                        {
                            // A ListItem built from a name alone has that name as both text and
                            // value, matching how store items were added, so IndexOf finds the
                            // posted store.
                            ts_dialog_termstore_name.SelectedIndex = ts_dialog_termstore_name.Items.IndexOf(new ListItem(termstore_name));

                            ts = session.TermStores.FirstOrDefault(x => x.Name.Equals(termstore_name));

                            foreach (Group group in ts.Groups)
                            {
                                ts_dialog_group_name.Items.Add(new ListItem(group.Name));
                            }

                            // IndexOf returns -1 when the posted group isn't in the newly chosen
                            // store, which leaves no group selected.
                            ts_dialog_group_name.SelectedIndex = ts_dialog_group_name.Items.IndexOf(new ListItem(group_name));
                        }

                        ts_dialog_termsets_name.Items.Clear();
                        // Term sets are listed only for a group of the store now chosen: right
                        // after the store changes, the old group name is still posted.
                        if (ts_dialog_group_name.Items.IndexOf(new ListItem(group_name)) > 0)
                        {
                            ts = session.TermStores.FirstOrDefault(x => x.Name.Equals(termstore_name));
                            Group group = ts.Groups.First(x => x.Name.Equals(group_name));

                            foreach (TermSet termset in group.TermSets)
                            {
                                ts_dialog_termsets_name.Items.Add(new ListItem(termset.Name, termset.Id.ToString()));
                            }

                            // Term sets selected before the postback are selected again, matched
                            // by their term set id.
                            foreach (var selectedItem in selectedTermSets)
                            {
                                var item = ts_dialog_termsets_name.Items.FindByValue(selectedItem.Value);
                                if (item != null)
                                {
                                    item.Selected = true;
                                }
                            }
                        }
                    }
                };

                // The basket is read with the current user's site rather than elevated, so an
                // UnauthorizedAccessException raised here lands in the catch below.
                SPSite site = SPContext.Current.Site;
                TaxonomySession siteSession = new TaxonomySession(site);
                tss_basket.Items.Clear();

                foreach (TermStore store in siteSession.TermStores)
                {
                    // Only term sets carrying the key for the proxy and dictionary type now posted
                    // are listed, so switching either dropdown shows a different basket.
                    TermSetCollection setCollection = store.GetTermSetsWithCustomProperty(getCustomProperty());

                    foreach (TermSet set in setCollection)
                    {
                        // Each basket value is "storeId;termSetId"; the remove and export code
                        // splits it at the semicolon to find the store and term set again.
                        tss_basket.Items.Add(new ListItem(set.Name, String.Format("{0};{1}", store.Id.ToString(), set.Id.ToString())));
                    }
                }


                foreach (ListItem selectedItem in selectedBasket)
                {
                    var item = tss_basket.Items.FindByValue(selectedItem.Value);
                    if (item != null)
                    {
                        item.Selected = true;
                    }
                }

                // The elevated delegate runs after the basket is built; it refills the group and
                // term set lists from the values captured above.
                SPSecurity.RunWithElevatedPrivileges(code);
            }
            catch (UnauthorizedAccessException)
            {
                // On missing access the store dropdown is hidden and a message shown in its place.
                error_label.ForeColor = Color.Red;
                error_label.Text = "You don't have access to the termstore. Please authorize accordingly.";
                ts_dialog_termstore_name.Visible = false;
            }
        }

        /// <summary>
        /// Resets the store and group lists to just the localized placeholder and empties the term
        /// set list; store names have to be added after this call.
        /// </summary>
        private void clearControls()
        {
            String localized_please_select = SPUtility.GetLocalizedString("$Resources:grasp_please_select", "TermManager", SPContext.Current.Web.Language);
            ts_dialog_termstore_name.Items.Clear();
            ts_dialog_termstore_name.Items.Add(localized_please_select);

            ts_dialog_group_name.Items.Clear();
            ts_dialog_group_name.Items.Add(localized_please_select);

            ts_dialog_termsets_name.Items.Clear();
        }

        /// <summary>
        /// Unmarks each selected basket term set by deleting the custom property for the current
        /// proxy and dictionary type, committing per set, then drops the selected entries from the
        /// list; entries are removed even when their store or term set is not found.
        /// </summary>
        public void tss_removetermset_handler(object sender, EventArgs e)
        {
            SPSite site = SPContext.Current.Site;

            TaxonomySession session = new TaxonomySession(site);

            // Indices are taken before the loop. Removing from the highest down keeps each lower
            // index valid: with 1 and 3 selected, removing 1 first would shift the item at 3 to 2.
            int[] selIndices = tss_basket.GetSelectedIndices();

            foreach (ListItem item in tss_basket.Items)
            {
                if (!item.Selected) continue;

                string[] splits = item.Value.Split(';');
                string tsId = splits[0];
                string tsetId = splits[1];

                TermStore store = session.TermStores.FirstOrDefault(x => x.Id.ToString() == tsId);
                if (store == null) continue;

                TermSet set = store.GetTermSet(new Guid(tsetId));
                if (set == null) continue;

                set.DeleteCustomProperty(getCustomProperty());
                store.CommitAll();
            }


            for (int i = selIndices.Count() - 1; i >= 0; i--)
            {
                tss_basket.Items.RemoveAt(selIndices[i]);
            }
        }

        /// <summary>
        /// Marks each selected term set of the chosen store for the current proxy and dictionary
        /// type by setting the custom property to "true", committing per set, and adds it to the
        /// basket.
        /// </summary>
        public void tss_addtermset_handler(object sender, EventArgs e)
        {
            SPSite site = SPContext.Current.Site;

            TaxonomySession session = new TaxonomySession(site);

            // The placeholder text matches no store name, so nothing is marked until a real store
            // is chosen.
            TermStore store = session.TermStores.FirstOrDefault(x => x.Name == ts_dialog_termstore_name.SelectedValue);
            if (store == null) return;

            foreach (ListItem item in ts_dialog_termsets_name.Items)
            {
                if (!item.Selected) continue;

                TermSet set;
                // A value that isn't a GUID makes the Guid constructor throw; such items are
                // skipped.
                try
                {
                    set = store.GetTermSet(new Guid(item.Value));
                }
                catch (Exception)
                {
                    continue;
                }

                if (set == null) continue;

                ListItem setListItem = new ListItem(set.Name, String.Format("{0};{1}", store.Id.ToString(), set.Id.ToString()));
                // ListItem equality compares text and value, so a set already in the basket isn't
                // listed twice, though its property is still set and committed again.
                if (!tss_basket.Items.Contains(setListItem)) tss_basket.Items.Add(setListItem);

                    

                set.SetCustomProperty(getCustomProperty(), "true");
                store.CommitAll();
            }

        }

        /// <summary>
        /// Builds the key shared by marking, unmarking and basket listing, e.g. Word 1 gives "ssa_"
        /// + proxy id + "_Microsoft.UserDictionaries.EntityExtraction.Custom.Word1".
        /// </summary>
        private String getCustomProperty()
        {
            string selectedProxy = ts_dialog_search_proxies.SelectedValue;
            string selectedDictType = ts_dialog_dictionary_types.SelectedValue;
            return "ssa_" + selectedProxy + "_" + selectedDictType;
        }

        /// <summary>
        /// Writes the basket's terms into a memory stream, decodes it as UTF-8 and sends it as a
        /// file attachment.
        /// </summary>
        public void tss_download_dictionary_handler(object sender, EventArgs e)
        {
            MemoryStream stream = new MemoryStream();
            exportDictionaryCSV(stream);

            // GetBuffer can be longer than the written data, so only stream.Length bytes are
            // decoded.
            string csv = System.Text.Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);

            Response.ContentType = "application/octet-stream";

            Response.Clear();
            string fileName = getCSVFileName();
            Response.AddHeader("Content-Disposition", "attachment; filename=" + fileName);
            Response.Flush();
            Response.Write(csv);
            Response.Flush();
            // Ending the response keeps the page's own markup from being written into the
            // downloaded file.
            Response.End();
        }

        /// <summary>
        /// Derives the download name from the selected dictionary type and proxy display names.
        /// </summary>
        private String getCSVFileName()
        {
            string selectedDictType = ts_dialog_dictionary_types.SelectedItem.Text;
            string selectedProxy = ts_dialog_search_proxies.SelectedItem.Text;

            // E.g. "Word Part 1" and a proxy named "Search Service Application" give
            // "Word_Part_1_Search_Service_Application"; characters not allowed in file names then
            // become underscores too.
            string exportFileName = (selectedDictType + "_" + selectedProxy).Replace(' ', '_');

            char[] invalidPathChars = System.IO.Path.GetInvalidFileNameChars();
            foreach (char invalidChar in invalidPathChars)
            {
                exportFileName = exportFileName.Replace(invalidChar, '_');
            }

            exportFileName += ".csv";

            return exportFileName;
        }

        /// <summary>
        /// Looks up each basket entry's store and term set by id and appends that set's terms, then
        /// a closing line break.
        /// </summary>
        private void exportDictionaryCSV(Stream stream)
        {
            StreamWriter writer = new StreamWriter(stream, System.Text.Encoding.UTF8);

            SPSite site = SPContext.Current.Site;

            TaxonomySession session = new TaxonomySession(site);

            foreach (ListItem item in tss_basket.Items)
            {
                string[] splits = item.Value.Split(';');
                string tsId = splits[0];
                string tsetId = splits[1];

                TermStore store = session.TermStores.FirstOrDefault(x => x.Id.ToString() == tsId);
                TermSet set = store.GetTermSet(new Guid(tsetId));
                if (set == null) continue;

                exportDictionaryCSV(writer, set);
            }

            writer.Write("\r\n");
            // Flush pushes the writer's buffered text into the stream; without it the caller would
            // read an empty or partial buffer.
            writer.Flush();
        }

        /// <summary>
        /// Writes one block per term: its preferred name on a line, then one "synonym,preferred"
        /// line for each other label.
        /// </summary>
        private void exportDictionaryCSV(StreamWriter writer, TermSet tset)
        {
            // The language dropdown values are LCIDs, written as strings when the list was filled.
            int selectedLCID = int.Parse(ts_dialog_language.SelectedValue);

            foreach (Term t in tset.GetAllTerms())
            {
                String preferredName = null;
                String firstOfLanguage = null;
                List<String> synonyms = new List<String>();
                foreach (Microsoft.SharePoint.Taxonomy.Label label in t.Labels)
                {
                    // Default labels in the selected language give the preferred name; a default
                    // label in another language is kept aside, the last one seen winning; all
                    // other labels are synonyms.
                    if (label.IsDefaultForLanguage)
                    {
                        if (label.Language == selectedLCID)
                        {
                            // Commas become spaces so a label can't add a field to a
                            // comma-separated line.
                            preferredName = label.Value.Replace(',', ' ');
                        }
                        else
                        {
                            firstOfLanguage = label.Value.Replace(',', ' ');
                        }
                    }
                    else
                    {
                        synonyms.Add(label.Value.Replace(',', ' '));
                    }
                }

                // Without a default label in the selected language, another language's default
                // label is used as the preferred name; otherwise that label is written as a
                // synonym.
                if (preferredName == null)
                {
                    preferredName = firstOfLanguage;
                }
                else if (firstOfLanguage != null)
                {
                    synonyms.Add(firstOfLanguage);
                }

                // E.g. with English selected, default labels "Car" (English) and "Auto" (German)
                // and synonym "Automobile" write "Car", "Automobile,Car", "Auto,Car". A term with
                // no default label at all writes an empty line and synonym lines ending in a
                // comma.
                writer.Write(preferredName + "\r\n");
                foreach (string synonym in synonyms)
                {
                    // A synonym equal to the preferred name would map the name to itself, so it is
                    // left out.
                    if (!synonym.Equals(preferredName))
                    {
                        String line = String.Format("{0},{1}\r\n", synonym, preferredName);
                        writer.Write(line);
                    }
                }
            }
        }

        public void tss_import_dictionary_handler(object sender, EventArgs e)
        {
        }
    }
}
