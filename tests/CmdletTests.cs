/*
 * Runs the project's cmdlets in a PowerShell session built from the management shell's session
 * state, with the GraspServiceApplication assembly loaded. It then reads the term store back
 * through a new TaxonomySession and the ImporterTests helpers to check term sets, labels, parents,
 * related terms and uri custom properties. Every test imports into a group with a fresh random
 * name, so tests sharing the farm data don't meet each other's terms. Failing cases are checked
 * through the exceptions Shell raises.
 */
using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.PowerShell;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.Utilities;
using Xunit;

/// <summary>Each cmdlet once, run as the stand-in management shell registers it.</summary>
public class CmdletTests
{
    /// <summary>
    /// Invoke's results are dropped. Errors written to the error stream set HadErrors without
    /// throwing, so Shell joins them one per line into a plain Exception, the exact type that
    /// Assert.Throws&lt;Exception&gt; below needs.
    /// </summary>
    public static void Shell(string script)
    {
        using (PowerShell shell = PowerShell.Create(SharePointManagementShell.CreateSessionState(Assembly.Load("GraspServiceApplication"))))
        {
            shell.AddScript(script).Invoke();
            if (shell.HadErrors)
                throw new Exception(string.Join("\n", shell.Streams.Error));
        }
    }

    /// <summary>
    /// A G followed by the first eight hex digits of a new Guid, such as G3f9a0c1d: nine
    /// characters, used for group, file and library names.
    /// </summary>
    static string NewName() => "G" + Guid.NewGuid().ToString("N").Substring(0, 8);

    /// <summary>
    /// Lists.Add returns the new list's id, which is then used to fetch the list; the random suffix
    /// keeps each library title unique.
    /// </summary>
    static SPList NewLibrary()
    {
        SPWeb web = TestFarm.Site().RootWeb;
        return web.Lists[web.Lists.Add("Ontologies " + NewName(), "", SPListTemplateType.DocumentLibrary)];
    }

    [Fact]
    public void ClaMLBecomesSkosWhoseConceptUrisEndInTheCode()
    {
        // A ClaML block A00-A09 with two categories, A00 and A01, each with a label tagged German.
        string claml = ImporterTests.Write(@"<ClaML version=""2.0.0""><Title name=""ICD-10"">ICD-10</Title>
<Class code=""A00-A09"" kind=""block""><SubClass code=""A00""/><SubClass code=""A01""/><Rubric kind=""preferred""><Label xml:lang=""de"">Infektiöse Darmkrankheiten</Label></Rubric></Class>
<Class code=""A00"" kind=""category""><SuperClass code=""A00-A09""/><Rubric kind=""preferred""><Label xml:lang=""de"">Cholera</Label></Rubric></Class>
<Class code=""A01"" kind=""category""><SuperClass code=""A00-A09""/><Rubric kind=""preferred""><Label xml:lang=""de"">Typhus</Label></Rubric></Class>
</ClaML>", ".xml");
        // The conversion is expected to write an .rdf beside the input file, which the importer
        // below reads by changing the extension.
        Shell($"Push-GraspClaML2SKOS -FileName '{claml}'");

        string group = NewName();
        // The SKOS output is imported through SkosImporter directly, not through a cmdlet, into
        // the Managed Metadata Service store.
        new Grasp.ServiceLibrary.Data.SkosImporter("Managed Metadata Service", group).importTaxonomy(TestFarm.Site(), Path.ChangeExtension(claml, ".rdf"), true);
        Term cholera = ImporterTests.TermOf(ImporterTests.GroupOf(group), "Cholera");
        // Each concept uri ends in # and its ClaML code, and the block becomes the parent term of
        // its categories.
        Assert.EndsWith("#A00", cholera.CustomProperties["uri"]);
        Assert.EndsWith("#A00-A09", cholera.Parent.CustomProperties["uri"]);
        // 1031 is the LCID for German, the language of the ClaML labels.
        Assert.Equal("Infektiöse Darmkrankheiten", cholera.Parent.GetDefaultLabel(1031));
        // A file that does not exist must end in an error.
        Assert.Throws<Exception>(() => Shell($"Push-GraspClaML2SKOS -FileName '{claml}.missing'"));
    }

    [Fact]
    public void OntologyFileIsImportedIntoTheGroupANewGroupOrFromTheFeaturesFolder()
    {
        string group = NewName();
        Shell($"Push-GraspImportOntologyFileIntoTermStore -File '{ImporterTests.Write(ImporterTests.Animals, ".ttl")}' -TermStore 'Managed Metadata Service' -Group {group}");
        Term dog = ImporterTests.TermOf(ImporterTests.GroupOf(group), "Dog");
        Assert.Equal("Animals", dog.TermSet.Name);
        Assert.Equal("Hund", dog.GetDefaultLabel(1031));
        // Dog is expected to have both Mammal and Pet as parents, in that order.
        Assert.Equal(new[] { "Mammal", "Pet" }, ImporterTests.Parents(dog));
        // Single requires exactly one related term, and its id must lead to Cat in the same store.
        Assert.Equal("Cat", dog.TermStore.GetTerm(new Guid(Grasp.ServiceLibrary.Data.TermTools.getRelatedGUIDs(dog).Single())).Name);

        string feature = "Onto" + NewName();
        // Version 15 selects the SharePoint 2013 hive, so the file lands in a new feature folder,
        // and the -Feature switch resolves the relative -File path against that folder.
        string path = SPUtility.GetVersionedGenericSetupPath(@"TEMPLATE\FEATURES\" + feature + @"\animals.ttl", 15);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, ImporterTests.Animals);
        // The group count taken before the import shows that the -Feature run, given no -Group,
        // adds a group.
        int groups = new TaxonomySession(TestFarm.Site()).TermStores[0].Groups.Count;
        Shell($"Push-GraspImportOntologyFileIntoTermStore -File '{feature}/animals.ttl' -TermStore 'Managed Metadata Service' -Feature");
        // A new session reads the farm file again and picks up what the cmdlet wrote.
        TermStore store = new TaxonomySession(TestFarm.Site()).TermStores[0];
        Assert.True(store.Groups.Count > groups);
        // Without -Group, the import names its group starting with New Group-.
        Assert.Contains(store.Groups, x => x.Name.StartsWith("New Group-") && ImporterTests.TermOf(x, "Dog") != null);
    }

    [Fact]
    public void OntologyInALibraryIsImportedAndThenUpdatedFromItsUrl()
    {
        SPList list = NewLibrary();
        // The ontology is uploaded to a new library and imported from its absolute url.
        SPFile file = list.RootFolder.Files.Add("animals.ttl", Encoding.UTF8.GetBytes(ImporterTests.Animals));
        string url = TestFarm.Site().Url + file.ServerRelativeUrl;
        string group = NewName();
        Shell($"Push-GraspImportOntologyIntoTermStore -Url '{url}' -TermStore 'Managed Metadata Service' -Group {group}");
        Assert.NotNull(ImporterTests.TermOf(ImporterTests.GroupOf(group), "Pet"));

        // Renames Cat to House cat, drops every ", ex:pet" parent reference and removes the Pet
        // concept itself.
        string changed = ImporterTests.Animals.Replace("\"Cat\"@en", "\"House cat\"@en").Replace(" , ex:pet", "")
            .Replace("ex:pet a skos:Concept ; skos:inScheme ex:scheme ; skos:broader ex:animal ; skos:prefLabel \"Pet\"@en .", "");
        // A second upload under the same name gives the update cmdlet new content at the same url.
        list.RootFolder.Files.Add("animals.ttl", Encoding.UTF8.GetBytes(changed));
        Shell($"Push-GraspUpdateOntologyInTermStore -Url '{url}' -TermStore 'Managed Metadata Service' -Group {group}");
        Group updated = ImporterTests.GroupOf(group);
        // The update must remove terms that left the ontology and rewire parents, so House cat
        // keeps only Mammal.
        Assert.Null(ImporterTests.TermOf(updated, "Pet"));
        Assert.Equal(new[] { "Mammal" }, ImporterTests.Parents(ImporterTests.TermOf(updated, "House cat")));
    }

    [Fact]
    public void TbxFileIsImported()
    {
        string group = NewName();
        Shell($"Push-GraspImportTBXFileIntoTermStore -File '{ImporterTests.Write(ImporterTests.TbxFile, ".tbx")}' -TermStore 'Managed Metadata Service' -Group {group}");
        Term car = ImporterTests.TermOf(ImporterTests.GroupOf(group), "car");
        // Ordinal ordering puts capitals before lower case, which is why Auto and Kraftwagen come
        // before automobile and car.
        Assert.Equal(new[] { "Auto", "Kraftwagen", "automobile", "car" }, car.Labels.Select(x => x.Value).OrderBy(x => x, StringComparer.Ordinal));
    }

    [Fact]
    public void GroupIsExportedAsSkosThatImportsBack()
    {
        string group = NewName(), copy = NewName();
        Shell($"Push-GraspImportOntologyFileIntoTermStore -File '{ImporterTests.Write(ImporterTests.Animals, ".ttl")}' -TermStore 'Managed Metadata Service' -Group {group}");
        string output = Path.Combine(TestFarm.Root, NewName() + ".rdf");
        Shell($"Push-GraspExportOntologyFromTermStore -File '{output}' -TermStore 'Managed Metadata Service' -Group {group}");
        // Exporting an unknown term set must fail without leaving an output file behind.
        Assert.ThrowsAny<Exception>(() => Shell($"Push-GraspExportOntologyFromTermStore -File '{output}.bad' -TermStore 'Managed Metadata Service' -Group {group} -Termset NoSuchSet"));
        Assert.False(File.Exists(output + ".bad"));
        // The exported RDF is imported into a second group to check that the export keeps terms,
        // uris and parents.
        Shell($"Push-GraspImportOntologyFileIntoTermStore -File '{output}' -TermStore 'Managed Metadata Service' -Group {copy}");
        Group back = ImporterTests.GroupOf(copy);
        // All five terms must come back in one term set.
        Assert.Equal(5, back.TermSets.Single().GetAllTerms().Count);
        Assert.Equal("http://example.org/animals#dog", ImporterTests.TermOf(back, "Dog").CustomProperties["uri"]);
        Assert.Equal(new[] { "Mammal", "Pet" }, ImporterTests.Parents(ImporterTests.TermOf(back, "Dog")));
    }
}
