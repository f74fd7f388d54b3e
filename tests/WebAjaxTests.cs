/*
 * Calls each page method of TermManagerAjax.aspx through the shared web host and reads its JSON
 * answer. Shared data comes from WebData: the Animals and Plants term sets with a tagging rule on
 * Dog. Touching WebData.GroupName in the constructor makes sure that data and the TermManager
 * feature exist before any call. Call adds the farm's store id unless the arguments or StoreLess
 * rule that out. Tests that change terms work on a fresh set from NewTerms, so the shared
 * hierarchy the other tests read stays intact.
 */
using System.Linq;
using Microsoft.SharePoint.Taxonomy;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>The page methods of TermManagerAjax.aspx, one test per group, then the rules they rest on.</summary>
[Collection("web")]
public class WebAjaxTests
{
    /// <summary>
    /// Empty stands for "no term set" or "every group" in the tree methods; Unknown is a
    /// well-formed id that names no term.
    /// </summary>
    const string Empty = "00000000-0000-0000-0000-000000000000", Unknown = "00000000-0000-0000-0000-000000000001";
    /// <summary>
    /// These methods take no termStoreId, so Call must not add one.
    /// </summary>
    static readonly string[] StoreLess = { "getTermStores", "getMultipleRootNodes", "getManagedMetadataProperties", "getTermTooltip" };
    readonly WebHost web;
    public WebAjaxTests(WebHost web) { this.web = web; _ = WebData.GroupName; }

    static string Store => WebData.Store.Id.ToString();
    static string Id(string name) => WebData.Term(name).Id.ToString();
    static string Animals => WebData.Group.TermSets.First(x => x.Name == "Animals").Id.ToString();
    /// <summary>
    /// For example, the children of Mammal give "Dog,Cat" or "Cat,Dog" in the order the server
    /// answers.
    /// </summary>
    static string Titles(JToken node) => string.Join(",", node["children"].Select(x => x["title"]));
    /// <summary>The titles from the node down its first children.</summary>
    static string Path(JToken node) => node["title"] + (node["children"].Any() ? "/" + Path(node["children"][0]) : "");
    static string Texts(JToken list) => string.Join(",", list.Select(x => x["text"]));

    /// <summary>Calls a page method, in the farm's store unless args name one.</summary>
    JToken Call(string method, object args)
    {
        JObject json = JObject.FromObject(args);
        // ??= keeps a termStoreId the test passes itself, such as "unknown" or "bad".
        if (!StoreLess.Contains(method)) json["termStoreId"] ??= Store;
        string answer = web.Ajax(method, json.ToString());
        // An empty body becomes null; the tooltip of an unknown term answers this way.
        return answer == "" ? null : JToken.Parse(answer);
    }

    /// <summary>A new term set holding the top terms A (with child A1), B and C.</summary>
    static (Term a, Term a1, Term b, Term c) NewTerms()
    {
        TermStore store = WebData.Store;
        TermSet set = TestFarm.NewTermSet(store);
        Term a = set.CreateTerm("A", 1033);
        // All four terms are created before the single commit, so they become visible together.
        var terms = (a, a.CreateTerm("A1", 1033), set.CreateTerm("B", 1033), set.CreateTerm("C", 1033));
        store.CommitAll();
        return terms;
    }

    [Fact]
    public void TreeMethodsAnswerTheLevelsAsked()
    {
        string group = WebData.Group.Id.ToString();
        // With no term set given, the group node (children[0]) lists the group's term sets.
        Assert.Equal("Animals,Plants", Titles(Call("getTermTreeRoot", new { groupId = group, termSetId = Empty, term = "" })["children"][0]));
        Assert.Equal("Animal", Titles(Call("getTermTreeRoot", new { groupId = group, termSetId = Animals, term = "" })["children"][0]));
        // every group, one term set of a group that is not the first
        Assert.Equal("A,B,C", Titles(Call("getTermTreeRoot", new { groupId = Empty, termSetId = NewTerms().a.TermSet.Id, term = "" })["children"][0]));
        Assert.Equal("Mammal,Pet", Titles(Call("getTermTreeRootWithoutGroup", new { termSetId = Animals, termId = Id("Animal") })));
        Assert.Equal("Dog", Titles(Call("getTermTreeChildren", new { termSetId = Empty, termId = Id("Pet") })));
        // offset 1 skips Mammal's first child and limit 1 returns one: Cat.
        Assert.Equal("Cat", Titles(Call("getTermTreeChildrenPartition", new { termSetId = Empty, termId = Id("Mammal"), limit = 1, offset = 1 })));
        JToken animal = Call("expandTermByPathWithoutGroup", new { termSetId = Animals, termId = Id("Dog"), expandRootTerms = "false" })["children"][0];
        Assert.Equal("Mammal,Pet", Titles(animal));
        // Animal's second child is Pet, and Dog beneath it carries "activate", the term that was
        // asked for.
        Assert.True((bool)animal["children"][1]["children"][0]["activate"]);
        // showTermset and showGroup put the group and term set above the term path, so Dog's
        // first-child path reads group/Animals/Animal/Mammal/Dog.
        Assert.Equal(WebData.GroupName + "/Animals/Animal/Mammal/Dog",
            Path(Call("expandTermByPath", new { termSetId = Empty, termId = Id("Dog"), expandRootTerms = "false", showTermset = "true", showGroup = "true" })["children"].Single()));
    }

    [Fact]
    public void SearchMethodsFindLabelsInTheirScope()
    {
        string group = WebData.Group.Id.ToString();
        // Only "Cat" contains "at" among the labels, so one path comes back.
        Assert.Equal("Animal/Mammal/Cat", Path(Call("searchTermTree", new { groupId = group, termSetId = Animals, term = "", substring = "at" })["children"].Single()));
        // The match is on the synonym "Mammalian", so alternative labels are searched too.
        Assert.Equal("Animals/Animal/Mammal", Path(Call("searchTermTreeWithoutGroup", new { termSetId = Animals, termId = Empty, substring = "mammalian" })["children"].Single()));
        // Each text is a name, then "; " and its native parent's name, with the top term alone.
        // Joined by commas the texts are "Animal", "Mammal; Animal", "Pet; Animal", "Dog; Mammal"
        // and "Cat; Mammal".
        Assert.Equal("Animal,Mammal; Animal,Pet; Animal,Dog; Mammal,Cat; Mammal", Texts(Call("getTermNames", new { groupId = group, termSetId = Animals, term = "Pet", substring = "" })));
    }

    [Fact]
    public void RelationMethodsReadAndChangeTheLinks()
    {
        Assert.Equal("Mammal,Pet", Texts(Call("getParentTerms", new { termId = Id("Dog") })));
        Assert.Equal("Cat", Texts(Call("getRelatedTerms", new { termId = Id("Dog") })));
        var (a, a1, b, c) = NewTerms();
        // Parents are passed as one semicolon-separated id list.
        Assert.Equal("success", (string)Call("updateParentTerms", new { termId = c.Id, parentGuidAsList = a.Id + ";" + b.Id })["status"]);
        Assert.Equal("A,B", Texts(Call("getParentTerms", new { termId = c.Id })));
        // Giving A only A1 as its children detaches C from A, leaving B as C's sole parent.
        Call("updateChildTerms", new { termId = a.Id, childGuidAsList = a1.Id.ToString() });
        Assert.Equal("B", Texts(Call("getParentTerms", new { termId = c.Id })));
        Call("updateRelatedTerms", new { termId = a.Id, relatedGuidAsList = b.Id.ToString() });
        Assert.Equal("A", Texts(Call("getRelatedTerms", new { termId = b.Id })));
        // Deleting A also removes its child A1 and the related link B held to A.
        Assert.Equal("success", (string)Call("deleteTerm", new { termId = a.Id })["status"]);
        Assert.Null(WebData.Store.GetTerm(a.Id));
        Assert.Null(WebData.Store.GetTerm(a1.Id));
        Assert.Empty(Call("getRelatedTerms", new { termId = b.Id }));
    }

    [Fact]
    public void TaggingRuleMethodsReadAndWriteTheRule()
    {
        Assert.Equal("dog OR hound", (string)Call("getTaggingRule", new { termId = Id("Dog") })["taggingRule"]);
        Term c = NewTerms().c;
        // A term without a rule answers "" rather than an error.
        Assert.Equal("", (string)Call("getTaggingRule", new { termId = c.Id })["taggingRule"]);
        Call("updateTaggingRule", new { termId = c.Id, taggingRule = "c OR see" });
        Assert.Equal("c OR see", (string)Call("getTaggingRule", new { termId = c.Id })["taggingRule"]);
    }

    [Fact]
    public void TermInformationMethodsDescribeTheTerm()
    {
        Assert.Contains(Store, Call("getTermStores", new { }).Select(x => (string)x["value"]));
        Assert.Contains("taggingrule=dog OR hound", Call("getCustomProperties", new { termId = Id("Dog") }).Select(x => x["key"] + "=" + x["value"]));
        // The values are the term, then its top-level ancestor.
        Assert.Equal("Dog,Animal", string.Join(",", Call("getMultipleRootNodes", new { termIds = Id("Dog") })[0]["values"].Select(x => x["value"])));
        Assert.Contains("Animal tags", Call("getManagedMetadataProperties", new { }).Select(x => (string)x["name"]));
        JToken tip = Call("getTermTooltip", new { termStoreName = "Managed Metadata Service", termId = Id("Mammal") });
        // Each tooltip field is checked at once: term set, group, description, the single parent
        // and the single synonym.
        Assert.Equal($"Animals {WebData.GroupName} Warm-blooded animal Animal Mammalian", $"{tip["termSet"]} {tip["group"]} {tip["description"]} {tip["parents"].Single()} {tip["synonyms"].Single()}");
    }

    [Fact]
    public void ABadIdAnswersTheErrorJson()
    {
        // Malformed ids, the empty id, Unknown where a term is required, and an empty id list each
        // answer status "error" with the same generic message.
        foreach (var (method, args) in new (string, object)[]
        {
            ("getTermTreeRoot", new { groupId = Empty, termSetId = "bad", term = "" }),
            ("getTermTreeRootWithoutGroup", new { termSetId = Empty, termId = "bad" }),
            ("getTermTreeChildren", new { termSetId = Empty, termId = "bad" }),
            ("expandTermByPathWithoutGroup", new { termStoreId = "bad", termSetId = Empty, termId = Id("Dog"), expandRootTerms = "false" }),
            ("searchTermTreeWithoutGroup", new { termSetId = "bad", termId = Empty, substring = "a" }),
            ("getParentTerms", new { termId = "bad" }),
            ("updateChildTerms", new { termId = "bad", childGuidAsList = "" }),
            ("deleteTerm", new { termId = Empty }),
            ("getTaggingRule", new { termId = Unknown }),
            ("getCustomProperties", new { termId = "bad" }),
            ("getMultipleRootNodes", new { termIds = "" }),
            ("getTermTooltip", new { termStoreName = Store, termId = "bad" }),
        })
        {
            JToken answer = Call(method, args);
            Assert.Equal(method + ": error The server could not complete the request.", $"{method}: {answer["status"]} {answer["message"]}");
        }
    }

    [Fact]
    public void AnUnknownStoreIsTheFirstAndAnUnknownTermNoErrorForTheTreeAndTheTooltip()
    {
        // An unknown termStoreId falls back to the first store, so Dog's related term is still
        // found.
        Assert.Equal("Cat", Texts(Call("getRelatedTerms", new { termStoreId = "unknown", termId = Id("Dog") })));
        // Tree methods mark an unknown term with error TERM_NOT_EXISTS, the tooltip answers
        // nothing, and getMultipleRootNodes answers an empty array.
        Assert.Equal("TERM_NOT_EXISTS", (string)Call("expandTermByPathWithoutGroup", new { termSetId = Empty, termId = Unknown, expandRootTerms = "false" })["error"]);
        Assert.Equal("TERM_NOT_EXISTS", (string)Call("getTermTreeRootWithoutGroup", new { termSetId = Animals, termId = Unknown })["error"]);
        Assert.Null(Call("getTermTooltip", new { termStoreName = Store, termId = Unknown }));
        Assert.Empty(Call("getMultipleRootNodes", new { termIds = Unknown }));
    }

    [Fact]
    public void DroppingTheNativeParentMovesTheTermUnderItsNextParent()
    {
        var (a, a1, b, _) = NewTerms();
        // A1 first gets A and B as parents; the second call drops its native parent A.
        Call("updateParentTerms", new { termId = a1.Id, parentGuidAsList = a.Id + ";" + b.Id });
        Call("updateParentTerms", new { termId = a1.Id, parentGuidAsList = b.Id.ToString() });
        // A1 is now natively under B, and A has no children left in the tree.
        Assert.Equal("B", WebData.Store.GetTerm(a1.Id).Parent.Name);
        Assert.Empty(Call("getTermTreeChildren", new { termSetId = Empty, termId = a.Id })["children"]);
    }
}
