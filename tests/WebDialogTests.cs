/*
 * Drives the TermManager layout pages the way a browser would, through the shared web host's Get,
 * PostBack and Send. The pages are the ontology library's delegate control, the import dialogs,
 * the export dialog, and the synonym and entity-extraction dialogs. Page state moves from answer
 * to answer: each postback takes the previous HTML and sends the drop-down choices again as form
 * fields. Select, Options, Selected and Value read the answer HTML back with regular expressions.
 * Import runs the delegate control's import once per process and caches its HTML in a static,
 * which the first two tests share.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Office.Server.Search.Administration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Taxonomy;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>The delegate control and the import, export, synonym and dictionary dialogs.</summary>
[Collection("web")]
public class WebDialogTests
{
    /// <summary>
    /// P is the naming-container prefix of posted field names; rendered ids use
    /// "ctl00_PlaceHolderMain_" with underscores.
    /// </summary>
    const string P = "ctl00$PlaceHolderMain$", Pages = "/_layouts/15/TermManager/", Store = "Managed Metadata Service";
    readonly WebHost web;
    public WebDialogTests(WebHost web) { this.web = web; _ = WebData.GroupName; }

    /// <summary>
    /// Returns "" when the page has no select with that id.
    /// </summary>
    static string Select(string html, string id) => Regex.Match(html, "id=\"ctl00_PlaceHolderMain_" + id + "\"[^>]*>(.*?)</select>", RegexOptions.Singleline).Groups[1].Value;
    /// <summary>The options of a select (value, selected).</summary>
    static (string value, bool selected)[] Options(string html, string id) =>
        Regex.Matches(Select(html, id), "<option( selected=\"selected\")? value=\"([^\"]*)\"").Select(m => (m.Groups[2].Value, m.Groups[1].Success)).ToArray();
    /// <summary>
    /// value is null when no option is selected.
    /// </summary>
    static string Selected(string html, string id) => Options(html, id).FirstOrDefault(x => x.selected).value;
    /// <summary>Posts the store drop-down back to "- please select -" with a group still chosen: only the placeholder group is left.</summary>
    void StoreBackToNoneLeavesNoGroup(string page, string html) => Assert.Single(Options(web.PostBack(page, html, (P + "ts_dialog_termstore_name", "- please select -"),
        (P + "ts_dialog_group_name", WebData.GroupName), ("__EVENTTARGET", P + "ts_dialog_termstore_name")), "ts_dialog_group_name"));
    /// <summary>
    /// The text goes into the pattern unescaped, so it must contain no regex metacharacters.
    /// </summary>
    static string Value(string html, string id, string text) => Regex.Match(Select(html, id), "value=\"([^\"]*)\">" + text + "<").Groups[1].Value;

    /// <summary>
    /// Static so that one import serves every test in the class that needs it; tests fill it with
    /// ??=.
    /// </summary>
    static string imported;
    /// <summary>The delegate control's postback, once: animals.ttl of the library into a new group.</summary>
    string Import(string storeName = Store)
    {
        SPList library = WebData.Library;
        int item = library.Items.First(x => x.File.Name == "animals.ttl").ID;
        string page = Pages + "UploadOntologyErrorHandler.aspx?List=" + library.ID;
        // The argument reads "load", item id, list id, five flags set to false, the store name,
        // and "__createnew__", which asks for a new group.
        return web.PostBack(page, web.Get(page), ("__EVENTTARGET", "LoadTermsIntoTriplestore"),
            ("__EVENTARGUMENT", $"load,{item},{library.ID},false,false,false,false,false,{storeName},__createnew__"));
    }

    [Fact]
    public void AdditionalHeadRegistersScriptsAndImportsTheItemOnPostBack()
    {
        Assert.Contains("Scripts/dialogs.js", web.Get(Pages + "UploadOntologyErrorHandler.aspx"));
        // The menu string shows the page registered its scripts; the same answer also carries the
        // import's success message.
        Assert.Contains("grasp_menu_upload_into_termstore : \"Upload into term store\"", imported ??= Import());
        Assert.Contains("Terms successfully imported!", imported);
        string group = (string)WebData.Library.Items.First(x => x.File.Name == "animals.ttl")["Deployed to group"];
        Assert.StartsWith("New Group-", group);
        // Animals has five concepts, so all of them arrived in the new group.
        Assert.Equal(5, WebData.Store.Groups.First(x => x.Name == group).TermSets.Single(x => x.Name == "Animals").GetAllTerms().Count);
    }

    [Fact]
    public void ImportDialogPreselectsTheStoreAndGroupTheItemWentTo()
    {
        imported ??= Import();
        SPList library = WebData.Library;
        var item = library.Items.First(x => x.File.Name == "animals.ttl");
        string html = web.Get(Pages + $"TermStoreImportDialog.aspx?ListId={library.ID}&ItemId={item.ID}");
        Assert.Equal(Store, Selected(html, "ts_dialog_termstore_name"));
        // The group drop-down preselects the value recorded on the item, while both the create-new
        // option and the existing test group stay available unselected.
        Assert.Equal((string)item["Deployed to group"], Selected(html, "ts_dialog_termstore_group"));
        Assert.Contains(("__createnew__", false), Options(html, "ts_dialog_termstore_group"));
        Assert.Contains((WebData.GroupName, false), Options(html, "ts_dialog_termstore_group"));
    }

    string Upload(Microsoft.SharePoint.Taxonomy.Group group, string fileName, string content)
    {
        string page = Pages + $"TermStoreImportDialogFromFile.aspx?termstoreId={group.TermStore.Id}&groupId={group.Id}";
        // Sends a multipart form holding the file and the Upload button, then reads the text of
        // the element whose id ends in "_Message".
        string html = web.Send(page, web.Get(page), (P + "FileUpload", fileName, content), (P + "UploadButton", "Upload")).Content.ReadAsStringAsync().Result;
        return Regex.Match(html, "_Message\"[^>]*>([^<]*)").Groups[1].Value;
    }

    [Fact]
    public void ImportFromFileTakesSkosAndTbx()
    {
        var store = WebData.Store;
        var group = store.CreateGroup("Upload " + Guid.NewGuid().ToString("N").Substring(0, 6));
        store.CommitAll();
        Assert.Equal("Import successful", Upload(group, "plants.ttl", WebData.Plants));
        Assert.Equal("Import successful", Upload(group, "cars.tbx", ImporterTests.TbxFile));
        // Both files land as separate term sets in the one group, named after the scheme label and
        // the TBX title.
        Assert.Equal(new[] { "Cars", "Plants" }, WebData.Store.GetGroup(group.Id).TermSets.Select(x => x.Name).OrderBy(x => x));
        Assert.StartsWith("Import failed: ", Upload(group, "bad.ttl", "this is { not rdf"));
    }

    /// <summary>Chooses store, group and term set of a dialog one postback each, as its drop-downs do.</summary>
    string Cascade(string page, string html, params (string name, string value)[] fields)
    {
        // Postback i resends the first i+1 fields and names field i as __EVENTTARGET, so the
        // server fills the drop-down that depends on it. Three fields give three postbacks with
        // one, two and three fields.
        for (int i = 0; i < fields.Length; i++)
            html = web.PostBack(page, html, fields.Take(i + 1).Append(("__EVENTTARGET", fields[i].name)).ToArray());
        return html;
    }

    [Fact]
    public void ExportDialogDownloadsTheChosenTermSetInTheChosenFormat()
    {
        string page = Pages + "TermStoreExportDialog.aspx", html = web.Get(page);
        Assert.Equal(new[] { "XML", "TURTLE", "NTRIPLES", "N3" }, Options(html, "ts_dialog_format").Select(x => x.value));
        // Export stays disabled until a term set has been chosen.
        Assert.Contains("disabled", Regex.Match(html, "<input[^>]*export_submitbutton[^>]*>").Value);
        var scope = new[] { (P + "ts_dialog_termstore_name", Store), (P + "ts_dialog_group_name", WebData.GroupName), (P + "ts_dialog_termset_name", "Plants") };
        html = Cascade(page, html, scope);
        // null means no file part; the scope is posted again with format, uri prefix and the
        // Export button.
        var download = web.Send(page, html, null, scope.Concat(new[] { (P + "ts_dialog_format", "TURTLE"), (P + "ts_dialog_uriprefix", "http://x.org/"), (P + "ts_dialog_export_submitbutton", "Export") }).ToArray());
        // The file is named after the store, with spaces turned into underscores, plus the suffix
        // of the chosen format.
        Assert.Equal("Managed_Metadata_Service.ttl", download.Content.Headers.ContentDisposition.FileName);
        string ttl = download.Content.ReadAsStringAsync().Result;
        Assert.Contains("\"Eiche\"@de", ttl);
        // Only Plants is exported, so Animals' "Hund" must be absent.
        Assert.DoesNotContain("Hund", ttl);
    }

    [Fact]
    public void ExportDialogTakesItsScopeFromTheQueryAndPrefixesTermsWithoutUri()
    {
        var store = WebData.Store;
        var set = TestFarm.NewTermSet(store);
        var term = set.CreateTerm("Thing", 1033);
        store.CommitAll();
        // The query's termstore, group and termset preselect the drop-downs without any postback.
        string page = Pages + $"TermStoreExportDialog.aspx?termstore={store.Id}&group={set.Group.Name}&termset=Set", html = web.Get(page);
        Assert.Equal(set.Group.Name, Selected(html, "ts_dialog_group_name"));
        Assert.Equal("Set", Selected(html, "ts_dialog_termset_name"));
        string nt = web.Send(page, html, null, (P + "ts_dialog_termstore_name", Store), (P + "ts_dialog_group_name", set.Group.Name), (P + "ts_dialog_termset_name", "Set"),
            (P + "ts_dialog_format", "NTRIPLES"), (P + "ts_dialog_uriprefix", "http://x.org/"), (P + "ts_dialog_export_submitbutton", "Export")).Content.ReadAsStringAsync().Result;
        // "Thing" has no uri, so it is exported as prefix plus term id.
        Assert.Contains($"<http://x.org/{term.Id}> <http://www.w3.org/2004/02/skos/core#prefLabel> \"Thing\"", nt);
    }

    [Fact]
    public void SynonymsDialogLinksTermSetsToTheSearchServiceDownloadsAndImportsTheirSynonyms()
    {
        string page = Pages + "ExportSynonymsDialog.aspx", html = web.Get(page);
        var proxy = SPFarm.Local.ServiceProxies.GetValue<SearchQueryAndSiteSettingsServiceProxy>().ApplicationProxies.First();
        // The first search service application proxy is preselected.
        Assert.Equal(proxy.Id.ToString(), Selected(html, "ts_dialog_search_proxies"));
        var scope = new[] { (P + "ts_dialog_termstore_name", Store), (P + "ts_dialog_group_name", WebData.GroupName) };
        html = Cascade(page, html, scope);
        // The same field name twice posts a multi-selection of both term sets.
        html = web.PostBack(page, html, scope.Append((P + "ts_dialog_termsets_name", Value(html, "ts_dialog_termsets_name", "Animals")))
            .Append((P + "ts_dialog_termsets_name", Value(html, "ts_dialog_termsets_name", "Plants"))).Append((P + "tss_addtermset", "Add")).ToArray());
        Assert.Equal(2, Options(html, "tss_basket").Length);
        // Adding a term set to the basket stores "ssa_" plus the proxy id as a custom property of
        // the term set.
        Assert.True(WebData.Group.TermSets.First(x => x.Name == "Animals").CustomProperties.ContainsKey("ssa_" + proxy.Id));
        string csv = web.Send(page, html, null, scope.Append((P + "tss_downloadsynonyms", "Download")).ToArray()).Content.ReadAsStringAsync().Result;
        // The Mammal–Mammalian pair appears in both directions, each tagged "en".
        Assert.Contains("Mammal,Mammalian,en\r\nMammalian,Mammal,en\r\n", csv);
        Assert.Contains("Oak,Quercus,en\r\n", csv);
        // Import writes the basket's synonyms into the chosen proxy's keywords, read back below.
        Assert.Contains("Import successful!", web.PostBack(page, html, scope.Append((P + "tss_importsynonyms", "Import")).ToArray()));
        var keywords = new Keywords(proxy, new Uri(TestFarm.Url)).AllKeywords;
        Assert.Equal("Mammalian", keywords["Mammal"].Synonyms.Single().Term);
        Assert.Equal("Quercus", keywords["Oak"].Synonyms.Single().Term);
        // Every basket entry is posted for removal, which should also drop the "ssa_" property.
        html = web.PostBack(page, html, scope.Concat(Options(html, "tss_basket").Select(x => (P + "tss_basket", x.value))).Append((P + "tss_removetermset", "Remove")).ToArray());
        Assert.Empty(Options(html, "tss_basket"));
        Assert.False(WebData.Group.TermSets.First(x => x.Name == "Animals").CustomProperties.ContainsKey("ssa_" + proxy.Id));
        StoreBackToNoneLeavesNoGroup(page, html);
    }

    [Fact]
    public void SynonymsAreImportedIntoTheChosenSearchServiceOnly()
    {
        // a second search service application proxy, written into the test farm's file as the stand-in keeps its proxies
        string file = Environment.GetEnvironmentVariable("SP_FARM_FILE"), proxy = Guid.NewGuid().ToString();
        JObject farm = JObject.Parse(File.ReadAllText(file));
        ((JArray)farm["SearchProxies"]).Add(new JObject { ["keywords"] = new JArray(), ["Id"] = proxy, ["DisplayName"] = "Second Search" });
        // The next page request reads this file, so the new proxy is offered in the drop-down.
        File.WriteAllText(file, farm.ToString());
        TermStore store = WebData.Store;
        TermSet set = TestFarm.NewTermSet(store);
        // Lorry is a non-default label of Truck and so becomes its synonym.
        set.CreateTerm("Truck", 1033).CreateLabel("Lorry", 1033, false);
        store.CommitAll();
        string page = Pages + "ExportSynonymsDialog.aspx";
        var scope = new[] { (P + "ts_dialog_search_proxies", proxy), (P + "ts_dialog_termstore_name", Store), (P + "ts_dialog_group_name", set.Group.Name) };
        string html = Cascade(page, web.Get(page), scope);
        html = web.PostBack(page, html, scope.Append((P + "ts_dialog_termsets_name", Value(html, "ts_dialog_termsets_name", "Set"))).Append((P + "tss_addtermset", "Add")).ToArray());
        Assert.Contains("Import successful!", web.PostBack(page, html, scope.Append((P + "tss_importsynonyms", "Import")).ToArray()));
        var proxies = SPFarm.Local.ServiceProxies.GetValue<SearchQueryAndSiteSettingsServiceProxy>().ApplicationProxies;
        Assert.Equal("Lorry", new Keywords(proxies.Single(x => x.Id.ToString() == proxy), new Uri(TestFarm.Url)).AllKeywords["Truck"].Synonyms.Single().Term);
        // The first proxy got no Truck keyword, so looking it up throws.
        Assert.Throws<ArgumentException>(() => new Keywords(proxies.First(), new Uri(TestFarm.Url)).AllKeywords["Truck"]);
    }

    [Fact]
    public void EntityExtractionDialogKeepsABasketPerDictionaryTypeAndDownloadsItInTheChosenLanguage()
    {
        string page = Pages + "ExportEntityExtractionDialog.aspx", html = web.Get(page), word1 = "Microsoft.UserDictionaries.EntityExtraction.Custom.Word1";
        var scope = new[] { (P + "ts_dialog_termstore_name", Store), (P + "ts_dialog_group_name", WebData.GroupName) };
        html = Cascade(page, html, scope);
        (string, string) type(string t) => (P + "ts_dialog_dictionary_types", t);
        html = web.PostBack(page, html, scope.Append(type(word1)).Append((P + "ts_dialog_termsets_name", Value(html, "ts_dialog_termsets_name", "Animals"))).Append((P + "tss_addtermset", "Add")).ToArray());
        Assert.Single(Options(html, "tss_basket"));
        // The basket belongs to the dictionary type: Word2 shows an empty basket while Word1 still
        // holds Animals.
        Assert.Empty(Options(web.PostBack(page, html, scope.Append(type(word1.Replace("Word1", "Word2"))).Append((P + "tss_addtermset", "Add")).ToArray()), "tss_basket"));
        // The language 1031 picks German labels, and the file is named after the dictionary and
        // the search service application.
        var download = web.Send(page, html, null, scope.Append(type(word1)).Append((P + "ts_dialog_language", "1031")).Append((P + "tss_download_dictionary", "Download")).ToArray());
        Assert.Equal("Word_1_Search_Service_Application.csv", download.Content.Headers.ContentDisposition.FileName);
        Assert.Contains("Hund\r\nDog,Hund\r\n", download.Content.ReadAsStringAsync().Result);
        // The basket is posted back with its only entry chosen for removal under Word1.
        html = web.PostBack(page, html, scope.Append(type(word1)).Append((P + "tss_basket", Options(html, "tss_basket")[0].value)).Append((P + "tss_removetermset", "Remove")).ToArray());
        Assert.Empty(Options(html, "tss_basket"));
        StoreBackToNoneLeavesNoGroup(page, html);
    }

    [Fact]
    public void AdditionalHeadHidesTheMenuOutsideOntologyLibrariesAndReportsAFailedImport()
    {
        SPWeb site = TestFarm.Site().RootWeb;
        string name = "Plain " + Guid.NewGuid().ToString("N").Substring(0, 6);
        Guid plain = site.Lists.Add(name, "", SPListTemplateType.DocumentLibrary);
        // A library without the ontology content type gets CSS that hides the menu entry.
        Assert.Contains("text=\"Upload into term store\"]\r\n{\r\ndisplay: none", web.Get(Pages + "UploadOntologyErrorHandler.aspx?List=" + plain));
        Assert.DoesNotContain("display: none", web.Get(Pages + "UploadOntologyErrorHandler.aspx?List=" + WebData.Library.ID));
        // An unknown store name comes back as a red status message instead of an exception.
        Assert.Contains("ms-status-red\" style=\"background-color:#f2dede\"><b>Grasp:</b> Error: Term store 'Nowhere' does not exist.", Import("Nowhere"));

        // a user who may only read the item may not start the import, which runs elevated
        string file = Environment.GetEnvironmentVariable("SP_FARM_FILE");
        JObject farm = JObject.Parse(File.ReadAllText(file));
        // The user "reader" may only view list items on the root web.
        farm["Sites"][0]["rootWeb"]["userPermissions"] = new JObject { ["reader"] = "ViewListItems" };
        File.WriteAllText(file, farm.ToString());
        int groups = WebData.Store.Groups.Count();
        // Basic credentials "reader:" with an empty password. The header is cleared in finally, so
        // later tests on the shared client send no credentials.
        web.Client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("reader:")));
        try
        {
            Assert.Contains("Error: You need the right to edit this item to import it into the term store.", Import());
        }
        finally
        {
            web.Client.DefaultRequestHeaders.Authorization = null;
        }
        // An unchanged group count shows the refused import created no group.
        Assert.Equal(groups, WebData.Store.Groups.Count());
    }
}
