using System;
using System.Linq;
using System.Text;
using Grasp.ServiceLibrary.Data;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;

/// <summary>
/// What the web tests work on, made once as a user would (features activated and ontologies
/// imported with the cmdlets): a group with the term sets "Animals" and "Plants" (several levels,
/// labels in 1033 and 1031, an additional parent, related terms, a tagging rule), a library
/// "Ontologies" holding animals.ttl, and a managed metadata site column bound to "Animals".
/// </summary>
public static class WebData
{
    public const string Plants = @"@prefix skos: <http://www.w3.org/2004/02/skos/core#> .
@prefix pl: <http://example.org/plants#> .
pl:scheme a skos:ConceptScheme ; skos:prefLabel ""Plants""@en .
pl:tree a skos:Concept ; skos:topConceptOf pl:scheme ; skos:prefLabel ""Tree""@en , ""Baum""@de .
pl:oak a skos:Concept ; skos:inScheme pl:scheme ; skos:broader pl:tree ; skos:prefLabel ""Oak""@en , ""Eiche""@de ; skos:altLabel ""Quercus""@en .
";

    static readonly Lazy<string> group = new Lazy<string>(() =>
    {
        string name = "Web " + Guid.NewGuid().ToString("N").Substring(0, 6);
        CmdletTests.Shell($"Push-GraspImportOntologyFileIntoTermStore -File '{ImporterTests.Write(ImporterTests.Animals + Plants, ".ttl")}' -TermStore 'Managed Metadata Service' -Group '{name}'");
        TermStore store = new TaxonomySession(TestFarm.Site()).TermStores[0];
        TermTools.setTaggingRule(store.Groups.First(x => x.Name == name).TermSets.SelectMany(x => x.GetAllTerms()).First(x => x.Name == "Dog"), "dog OR hound");
        store.CommitAll();

        SPWeb web = TestFarm.Site().RootWeb;
        var field = new TaxonomyField(web.Fields, "TaxonomyFieldType", "Animal tags")
        {
            SspId = store.Id,
            TermSetId = store.Groups.First(x => x.Name == name).TermSets.First(x => x.Name == "Animals").Id
        };
        web.Fields.Add(field);
        SPList list = web.Lists[web.Lists.Add("Ontologies", "", SPListTemplateType.DocumentLibrary)];
        list.RootFolder.Files.Add("animals.ttl", Encoding.UTF8.GetBytes(ImporterTests.Animals));
        return name;
    });

    /// <summary>The group's name, once the feature TermManager is active and the library has the ontology content type (other tests uninstall them).</summary>
    public static string GroupName
    {
        get
        {
            SPSite site = TestFarm.Site();
            if (site.Features[Microsoft.SharePoint.Administration.SPFarm.Local.FeatureDefinitions["TermManager"].Id] == null)
                CmdletTests.Shell("Enable-SPFeature TermManager -Url " + TestFarm.Url);
            string name = group.Value;
            SPWeb web = TestFarm.Site().RootWeb;
            if (web.Lists["Ontologies"].ContentTypes["OntologyMetadata"] == null)
                web.Lists["Ontologies"].ContentTypes.Add(web.ContentTypes["OntologyMetadata"]);
            return name;
        }
    }
    public static TermStore Store => new TaxonomySession(TestFarm.Site()).TermStores[0];
    public static Group Group { get { string name = GroupName; return Store.Groups.First(x => x.Name == name); } }
    public static Term Term(string name) => Group.TermSets.SelectMany(x => x.GetAllTerms()).First(x => x.Name == name);
    public static SPList Library => TestFarm.Site().RootWeb.Lists["Ontologies"];
}
