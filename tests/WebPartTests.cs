/*
 * Drives the term manager pages and web parts of the shared web host and checks what they render.
 * Tests read pages with Get, replay them with PostBack so hidden fields such as view state carry
 * over, change data through Ajax page methods, and pull single values out of the returned HTML
 * with the regex helpers below. Expected values come from WebData's Animals term set and its Dog,
 * Cat, Mammal and Pet terms.
 */
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.SharePoint.Taxonomy;
using Newtonsoft.Json;
using Xunit;

/// <summary>The tagging rule and term select dialogs, the term tree browser and its web parts.</summary>
[Collection("web")]
public class WebPartTests
{
    /// <summary>
    /// Tree is the posted name of the browser page's selected-term field; Pane prefixes the tool
    /// pane controls.
    /// </summary>
    const string Pages = "/_layouts/15/TermManager/", Tree = "ctl00$PlaceHolderMain$TermTreeViewUserControl$ctl00$grasp_term_tree_view_guid",
        Pane = "ctl00$PlaceHolderMain$ToolPane$", Browser = Pages + "TermTreeBrowser.aspx";
    readonly WebHost web;
    public WebPartTests(WebHost web) { this.web = web; _ = WebData.GroupName; }

    static string Id(string name) => WebData.Term(name).Id.ToString();
    static string Store => WebData.Store.Id.ToString();
    static string Animals => WebData.Group.TermSets.First(x => x.Name == "Animals").Id.ToString();

    /// <summary>The value of the input, the text of the span or textarea, or the options of the select whose id ends with id.</summary>
    static string Value(string html, string id) => WebUtility.HtmlDecode(Regex.Match(Regex.Match(html, "<input[^>]*id=['\"][^'\"]*" + id + "['\"][^>]*>").Value, "value=\"([^\"]*)\"").Groups[1].Value);
    /// <summary>
    /// The id only has to end with the given suffix, so generated control prefixes still match; the
    /// text up to the next tag is trimmed and decoded, and no match gives "".
    /// </summary>
    static string Text(string html, string id) => WebUtility.HtmlDecode(Regex.Match(html, "id=\"[^\"]*" + id + "\"[^>]*>([^<]*)<").Groups[1].Value.Trim());
    /// <summary>
    /// Takes the body of the first matching select up to its closing tag, across lines, and joins
    /// the decoded option texts with commas, e.g. "Mammal,Pet"; a missing select gives "".
    /// </summary>
    static string Options(string html, string id) => string.Join(",", Regex.Matches(Regex.Match(html, "id=['\"][^'\"]*" + id + "['\"][^>]*>(.*?)</select>",
        RegexOptions.Singleline).Groups[1].Value, ">([^<]*)</option>").Select(m => WebUtility.HtmlDecode(m.Groups[1].Value)));
    (int, string) Status(string path) { var r = web.Client.GetAsync(TestFarm.Url + Pages + path).Result; return ((int)r.StatusCode, r.Content.ReadAsStringAsync().Result); }

    [Fact]
    public void TaggingRuleDialogShowsTheTermsRule()
    {
        // Dog carries the rule; Cat, asked for without a term store id, shows an empty rule rather
        // than failing.
        Assert.Equal("dog OR hound", Text(web.Get(Pages + $"TaggingRuleDialog.aspx?termId={Id("Dog")}&termStoreId={Store}"), "tr_rule_content"));
        Assert.Equal("", Text(web.Get(Pages + $"TaggingRuleDialog.aspx?termId={Id("Cat")}"), "tr_rule_content"));
    }

    [Fact]
    public void ParentOrChildDialogShowsTheTermAndTheBasketOfItsEditType()
    {
        // editType picks which relation fills the basket: Dog's parents, Pet's children, Dog's
        // related terms.
        string dialog = Pages + "TermStoreParentOrChildSelectDialog.aspx?termStoreId=" + Store, html = web.Get(dialog + $"&termId={Id("Dog")}&editType=parents");
        Assert.Equal($"Managed Metadata Service {WebData.GroupName} Animals {Animals}", $"{Text(html, "tdv_termstore_label_content")} {Text(html, "tdv_group_label_content")} "
            + $"{Text(html, "tdv_termset_label_content")} {Value(html, "tss_selectedtermset")}");
        Assert.Equal("Mammal,Pet", Options(html, "tss_basket"));
        Assert.Equal("Dog", Options(web.Get(dialog + $"&termId={Id("Pet")}&editType=children"), "tss_basket"));
        Assert.Equal("Cat", Options(web.Get(dialog + $"&termId={Id("Dog")}&editType=related"), "tss_basket"));
    }

    [Fact]
    public void TermStoreSelectDialogShowsTheFieldsTermSetAndTheBasket()
    {
        // terms passes the preselected basket as label|id pairs split by semicolons.
        string html = web.Get(Pages + $"TermStoreSelectDialog.aspx?field=Animal%20tags&currentListUrl=/Ontologies&terms=Dog|{Id("Dog")};Cat|{Id("Cat")}");
        Assert.Equal("Managed Metadata Service", Options(html, "tss_termstore"));
        Assert.Equal($"{Store} {Animals} 00000000-0000-0000-0000-000000000000", $"{Value(html, "tss_termstoreguid")} {Value(html, "tss_selectedtermset")} {Value(html, "tss_selectedterm")}");
        Assert.Equal("Dog,Cat", Options(html, "tss_basket"));
        // A field that is not a taxonomy field fails the dialog; Status still returns the body,
        // with the quotes HTML-encoded.
        Assert.Contains("&#39;Title&#39; is no TaxonomyField.", Status("TermStoreSelectDialog.aspx?field=Title&currentListUrl=/Ontologies").Item2);
    }

    [Fact]
    public void TermTreeBrowserShowsTheSelectedTermsDetailsInTheChosenLanguage()
    {
        string path = Browser + $"?termstore={Store}&group={WebData.Group.Id}&termset={Animals}&term={Id("Mammal")}", html = web.Get(path);
        Assert.Equal(("Mammal", "Warm-blooded animal"), (Value(html, "tdv_term__prefered_content"), Text(html, "tdv_description_content")));
        Assert.Equal("Mammalian Animal Dog,Cat", $"{Options(html, "alternative_labels_content")} {Options(html, "parents_content")} {Options(html, "children_content")}");
        // __EVENTTARGET makes the postback a change of the language selector; the same request
        // selects Dog in the tree, so Dog's German details come back.
        html = web.PostBack(path, html, ("__EVENTTARGET", "ctl00$PlaceHolderMain$TermDetailsView$ctl00$tdv_language_selector"),
            ("ctl00$PlaceHolderMain$TermDetailsView$ctl00$tdv_language_selector", "1031"), (Tree, Id("Dog")));
        Assert.Equal("Hund Mammal,Pet Cat", $"{Value(html, "tdv_term__prefered_content")} {Options(html, "parents_content")} {Options(html, "related_content")}");
        Assert.Contains("<td>taggingrule</td><td>dog OR hound</td>", html);
        // a term without a German label
        html = web.PostBack(path, html, ("ctl00$PlaceHolderMain$TermDetailsView$ctl00$tdv_language_selector", "1031"), (Tree, Id("Cat")));
        // The selector value is sent again so German stays chosen; Cat has no German label, so its
        // preferred label reads (none).
        Assert.Equal("(none) Mammal", $"{Value(html, "tdv_term__prefered_content")} {Options(html, "parents_content")}");
    }

    [Fact]
    public void TermDetailsLeaveOutAdditionalParentsAndRelatedTermsThatWereDeleted()
    {
        TermStore store = WebData.Store;
        TermSet set = TestFarm.NewTermSet(store);
        Term a = set.CreateTerm("A", 1033), b = set.CreateTerm("B", 1033), c = set.CreateTerm("C", 1033);
        store.CommitAll();
        // Both lists give A and B as ids joined by a semicolon, making them extra parents and
        // related terms of C.
        web.Ajax("updateParentTerms", JsonConvert.SerializeObject(new { termStoreId = Store, termId = c.Id, parentGuidAsList = a.Id + ";" + b.Id }));
        web.Ajax("updateRelatedTerms", JsonConvert.SerializeObject(new { termStoreId = Store, termId = c.Id, relatedGuidAsList = a.Id + ";" + b.Id }));
        web.Ajax("deleteTerm", JsonConvert.SerializeObject(new { termStoreId = Store, termId = a.Id }));
        string html = web.Get(Browser + $"?termstore={Store}&group={set.Group.Id}&termset={set.Id}&term={c.Id}");
        // After A is deleted, parents read "(none),B" and related reads "B": the deleted term is
        // left out of both.
        Assert.Equal("C (none),B B", $"{Value(html, "tdv_term__prefered_content")} {Options(html, "parents_content")} {Options(html, "related_content")}");
    }

    [Fact]
    public void WebPartPageKeepsTheToolPaneSettingsOfItsConnectedParts()
    {
        // the stand-in's web part page: the tree's filter variable and the details view's variable name set to "X"
        string page = "/SitePages/TermBrowser.aspx", path = page + "?ToolPaneView=2", html = web.Get(path), group = WebData.Group.Id.ToString(), P = Pane + "ToolPart2";
        // Choosing store and group first fills the term set list, which the next assertion reads.
        html = web.PostBack(path, html, (P + "termstore", Store), (P + "group", group));
        Assert.Equal("(all),Animals,Plants", Options(html, "grasp_treeview_webpart_termset"));
        // Apply saves the tree part's settings: Animals, Dog, postback on and filter variable X.
        web.PostBack(path, html, (P + "termstore", Store), (P + "group", group), (P + "termset", Animals), (P + "term", "Dog"),
            (P + "doPostback", "on"), (P + "filtervariable", "X"), (Pane + "Apply", "Apply"));
        // This opens the details view part's tool pane, whose variable is set to the same X.
        path = page + "?ToolPaneView=2&MSOTlPn_SelectedWpId=g_termdetailsview";
        web.PostBack(path, web.Get(path), (P + "variable", "X"), (Pane + "Apply", "Apply"));
        html = web.Get(page);
        Assert.Equal((Animals, "Dog", "true"), (Value(html, "grasp_term_tree_termset"), Value(html, "grasp_term_tree_term"), Value(html, "grasp_term_tree_dopostback")));
        // Selecting Pet in this page's tree must show Pet, with Dog as its child, in the details
        // view.
        html = web.PostBack(page, html, ("ctl00$PlaceHolderMain$g_termtreeview$ctl00$grasp_term_tree_view_guid", Id("Pet")));
        Assert.Equal("Pet Dog", Value(html, "tdv_term__prefered_content") + " " + Options(html, "children_content"));
    }

    [Fact]
    public void BadTermIdsFailTheDialogsOrShowInTheTreesErrorLabel()
    {
        // An unparsable termId fails the rule dialog with 500, as does a terms entry without its
        // |id part.
        Assert.Equal(500, Status($"TaggingRuleDialog.aspx?termId=bad&termStoreId={Store}").Item1);
        Assert.Equal(500, Status("TermStoreSelectDialog.aspx?field=Animal%20tags&terms=Dog").Item1);
        // A bad value posted into the tree's field shows the Guid parse message in its error label
        // and leaves the details empty.
        string html = web.PostBack(Browser, web.Get(Browser), (Tree, "bad"));
        Assert.StartsWith("Guid should contain 32 digits", Text(html, "grasp_term_tree_error_label"));
        Assert.Equal("", Value(html, "tdv_term__prefered_content"));
        // A bad term in the query string renders without a web part error and with empty details.
        html = web.Get(Browser + "?term=bad");
        Assert.DoesNotContain("Web Part Error", html);
        Assert.Equal("", Value(html, "tdv_term__prefered_content"));
    }
}
