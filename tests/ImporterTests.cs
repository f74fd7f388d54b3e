/*
 * Checks the SKOS and TBX importers and the SKOS exporter against the test farm's first term
 * store. Each test imports into a group with a fresh random name, so tests never share terms.
 * Files are written under TestFarm.Root, and GroupOf and TermOf read the store back through a new
 * TaxonomySession after each import. That way every assertion sees what was committed. Parents
 * flattens native and additional parents into one sorted name list, so the hierarchy can be
 * compared whichever parent the importer chose as native.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Grasp.ServiceLibrary.Data;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Xunit;

/// <summary>The rules of the importers and the exporter that the import and export jobs rest on.</summary>
public class ImporterTests
{
    /// <summary>
    /// Dog has two broader concepts (mammal and pet), so one becomes its native parent and the
    /// other an additional parent. Mammal carries a German label, an altLabel and a definition, and
    /// dog is related to cat.
    /// </summary>
    public const string Animals = @"@prefix skos: <http://www.w3.org/2004/02/skos/core#> .
@prefix ex: <http://example.org/animals#> .
ex:scheme a skos:ConceptScheme ; skos:prefLabel ""Animals""@en .
ex:animal a skos:Concept ; skos:topConceptOf ex:scheme ; skos:prefLabel ""Animal""@en , ""Tier""@de .
ex:mammal a skos:Concept ; skos:inScheme ex:scheme ; skos:broader ex:animal ; skos:prefLabel ""Mammal""@en , ""Säugetier""@de ;
  skos:altLabel ""Mammalian""@en ; skos:definition ""Warm-blooded animal""@en .
ex:pet a skos:Concept ; skos:inScheme ex:scheme ; skos:broader ex:animal ; skos:prefLabel ""Pet""@en .
ex:dog a skos:Concept ; skos:inScheme ex:scheme ; skos:broader ex:mammal , ex:pet ; skos:prefLabel ""Dog""@en , ""Hund""@de ; skos:related ex:cat .
ex:cat a skos:Concept ; skos:inScheme ex:scheme ; skos:broader ex:mammal ; skos:prefLabel ""Cat""@en .
";

    /// <summary>
    /// The caller picks the extension, so the same text can be offered under different file types.
    /// </summary>
    public static string Write(string content, string extension)
    {
        string path = Path.Combine(TestFarm.Root, Guid.NewGuid().ToString("N") + extension);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Takes the first group of that name; it throws when the name is not in the first term store.
    /// </summary>
    public static Group GroupOf(string name) => new TaxonomySession(TestFarm.Site()).TermStores[0].Groups.First(x => x.Name == name);

    /// <summary>
    /// Returns null when no term in any of the group's term sets has that name, which is how the
    /// tests assert deletions.
    /// </summary>
    public static Term TermOf(Group group, string name) => group.TermSets.SelectMany(x => x.GetAllTerms()).FirstOrDefault(x => x.Name == name);

    /// <summary>Native and additional parents, by name.</summary>
    public static string[] Parents(Term term) => new[] { term.Parent }.Concat(TermTools.getParentGUIDs(term).Select(x => term.TermStore.GetTerm(new Guid(x))))
        .Where(x => x != null).Select(x => x.Name).OrderBy(x => x).ToArray();

    /// <summary>
    /// "G" plus 8 hex digits, for example "G3f9a01bc".
    /// </summary>
    static string NewName() => "G" + Guid.NewGuid().ToString("N").Substring(0, 8);

    [Fact]
    public void UpdateOptionsDecideWhatChangesInTheGroup()
    {
        string group = NewName();
        new SkosImporter("Managed Metadata Service", group).importTaxonomy(TestFarm.Site(), Write(Animals, ".ttl"), true);
        Group g = GroupOf(group);
        // This term is not in any file, so the updates below show which option deletes terms the
        // file does not know.
        TermOf(g, "Animal").TermSet.CreateTerm("Hand made", 1033);
        g.TermStore.CommitAll();

        // pet removed, cat moved under animal, mammal's synonym dropped and its English label changed
        string changed = Animals.Replace("ex:pet a skos:Concept ; skos:inScheme ex:scheme ; skos:broader ex:animal ; skos:prefLabel \"Pet\"@en .", "")
            .Replace("ex:mammal , ex:pet", "ex:mammal").Replace("ex:cat a skos:Concept ; skos:inScheme ex:scheme ; skos:broader ex:mammal", "ex:cat a skos:Concept ; skos:inScheme ex:scheme ; skos:broader ex:animal")
            .Replace("\"Mammal\"@en", "\"Mammals\"@en").Replace("skos:altLabel \"Mammalian\"@en ;", "");
        string file = Write(changed, ".ttl");

        var importer = new SkosImporter("Managed Metadata Service", group);
        // With all five flags false nothing is removed. Pet stays, Cat keeps its native parent
        // (now named Mammals) and gains Animal as an additional parent, and the old English label
        // "Mammal" and the synonym survive as non-default labels.
        importer.updateTaxonomy(TestFarm.Site(), file, false, false, false, false, false);
        g = GroupOf(group);
        Assert.Empty(importer.ErrorMessages);
        Assert.NotNull(TermOf(g, "Pet"));
        Assert.NotNull(TermOf(g, "Hand made"));
        Assert.Equal(new[] { "Animal", "Mammals" }, Parents(TermOf(g, "Cat")));
        Assert.Equal("Mammals", TermOf(g, "Cat").Parent.Name);
        Assert.Contains(TermOf(g, "Mammals").Labels, x => x.Value == "Mammalian");
        Assert.Contains(TermOf(g, "Mammals").Labels, x => x.Value == "Mammal" && !x.IsDefaultForLanguage);

        // With the second, third and fifth flags set, Pet is deleted, Cat and Dog lose the parents
        // the file no longer states, and Mammals' labels shrink to the file's two prefLabels. The
        // hand-made term survives.
        importer.updateTaxonomy(TestFarm.Site(), file, false, true, true, false, true);
        g = GroupOf(group);
        Assert.Null(TermOf(g, "Pet"));
        Assert.NotNull(TermOf(g, "Hand made"));
        Assert.Equal(new[] { "Animal" }, Parents(TermOf(g, "Cat")));
        Assert.Equal(new[] { "Mammals" }, Parents(TermOf(g, "Dog")));
        Assert.Equal(new[] { "Mammals", "Säugetier" }, TermOf(g, "Mammals").Labels.Select(x => x.Value).OrderBy(x => x));

        // Setting the fourth flag as well deletes the hand-made term, while terms present in the
        // file, such as Dog, remain.
        importer.updateTaxonomy(TestFarm.Site(), file, false, true, true, true, true);
        Assert.Null(TermOf(GroupOf(group), "Hand made"));
        Assert.NotNull(TermOf(GroupOf(group), "Dog"));
    }

    [Fact]
    public void ConceptsBreakingALabelConstraintAreReportedUnlessConstraintsAreIgnored()
    {
        // ex:nolabel has no prefLabel and ex:twice has two English prefLabels; each breaks a label
        // rule.
        string ontology = Animals + @"ex:nolabel a skos:Concept ; skos:inScheme ex:scheme .
ex:twice a skos:Concept ; skos:inScheme ex:scheme ; skos:prefLabel ""Twice""@en , ""Again""@en .
";
        string file = Write(ontology, ".ttl");
        string group = NewName();
        var importer = new SkosImporter("Managed Metadata Service", group);
        importer.updateTaxonomy(TestFarm.Site(), file, false, false, false, false, false);
        // One message per broken concept. The valid concepts still import, so the errors do not
        // abort the update.
        Assert.Equal(2, importer.ErrorMessages.Count);
        Assert.Null(TermOf(GroupOf(group), "Twice"));
        Assert.NotNull(TermOf(GroupOf(group), "Dog"));

        // The first flag set lets both through. The term without a label is expected to be named
        // "nolabel", the local part of its uri.
        importer.updateTaxonomy(TestFarm.Site(), file, true, false, false, false, false);
        Assert.Empty(importer.ErrorMessages);
        Assert.NotNull(TermOf(GroupOf(group), "nolabel"));
        Assert.NotNull(TermOf(GroupOf(group), "Twice"));
    }

    [Fact]
    public void UnreadableInputIsRefused()
    {
        var importer = new SkosImporter("Managed Metadata Service", NewName());
        // Malformed Turtle, N-Triples without any SKOS concept, a .tbx file that is not TBX, and
        // an unknown term store name are each refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => importer.importTaxonomy(TestFarm.Site(), Write("this is { not rdf", ".ttl"), true));
        Assert.Throws<ArgumentException>(() => importer.importTaxonomy(TestFarm.Site(), Write("<http://a> <http://b> <http://c> .", ".nt"), true));
        Assert.Throws<ArgumentException>(() => new TBXImporter("Managed Metadata Service", NewName()).importTaxonomy(TestFarm.Site(), Write("<rdf/>", ".tbx"), true));
        Assert.Throws<ArgumentException>(() => new SkosImporter("No such store", NewName()).importTaxonomy(TestFarm.Site(), Write(Animals, ".ttl"), true));
    }

    [Fact]
    public void TbxIsRecognisedByContentAndItsPreferredTermIsTheDefaultLabel()
    {
        // A .tmp extension means isTBXformat can only tell the format from the content.
        string tbx = Write(TbxFile, ".tmp");
        Assert.True(TBXImporter.isTBXformat(tbx));
        Assert.False(TBXImporter.isTBXformat(Write("<rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\"/>", ".tmp")));
        Assert.False(TBXImporter.isTBXformat(Write("not xml at all", ".tmp")));

        string group = NewName();
        new TBXImporter("Managed Metadata Service", group).importTaxonomy(TestFarm.Site(), tbx, true);
        Term car = TermOf(GroupOf(group), "car");
        Assert.Equal("Cars", car.TermSet.Name);
        // The expected uri is "urn:tbx:" plus the title "Cars", "#" and the termEntry id.
        Assert.Equal("urn:tbx:Cars#c1", car.CustomProperties["uri"]);
        // No German term is marked preferred, so the first one, "Auto", is expected as the 1031
        // default label and "Kraftwagen" as a further label.
        Assert.Equal("Auto", car.GetDefaultLabel(1031));
        // "car" carries the preferredTerm status, so it names the term and "automobile" becomes a
        // non-default label.
        Assert.Contains(car.Labels, x => x.Value == "automobile" && !x.IsDefaultForLanguage);
        Assert.Contains(car.Labels, x => x.Value == "Kraftwagen" && x.Language == 1031 && !x.IsDefaultForLanguage);
        // The entry's definition descrip becomes the 1033 description.
        Assert.Equal("A road vehicle", car.GetDescription(1033));
    }

    public const string TbxFile = @"<?xml version=""1.0""?>
<martif type=""TBX"" xml:lang=""en""><martifHeader><fileDesc><titleStmt><title>Cars</title></titleStmt></fileDesc></martifHeader>
<text><body>
<termEntry id=""c1""><descrip type=""definition"">A road vehicle</descrip>
 <langSet xml:lang=""en""><tig><term>automobile</term></tig><tig><term>car</term><termNote type=""administrativeStatus"">preferredTerm-admn-sts</termNote></tig></langSet>
 <langSet xml:lang=""de""><tig><term>Auto</term></tig><tig><term>Kraftwagen</term></tig></langSet></termEntry>
<termEntry id=""c2""><langSet xml:lang=""en""><tig><term>wheel</term></tig></langSet></termEntry>
</body></text></martif>";

    [Fact]
    public void EveryExportFormatIsReadBackWithTheSameTermsLabelsHierarchyAndUris()
    {
        string group = NewName();
        new SkosImporter("Managed Metadata Service", group).importTaxonomy(TestFarm.Site(), Write(Animals, ".ttl"), true);
        Group g = GroupOf(group);
        TermOf(g, "Cat").CreateTerm("Kitten", 1033);
        // A uri that does not start with "http" should be replaced on export by the prefix plus
        // the term id.
        TermOf(g, "Pet").SetCustomProperty("uri", "pet, no URI");
        g.TermStore.CommitAll();
        g = GroupOf(group);

        // Each exported file is imported into a new group and compared term by term with the
        // source group.
        foreach (SkosExporter.FORMAT format in Enum.GetValues(typeof(SkosExporter.FORMAT)))
        {
            string file = Path.Combine(TestFarm.Root, Guid.NewGuid().ToString("N") + "." + SkosExporter.suffixForFormat[format]);
            // _prefix builds uris for terms whose uri is missing or not http; Kitten has none and
            // Pet has a non-http one.
            var exporter = new SkosExporter(g) { _prefix = "http://example.org/export/" };
            exporter.exportTaxonomyAsSKOS(file, format, true, true, true, true, true);

            string copy = NewName();
            var importer = new SkosImporter("Managed Metadata Service", copy);
            importer.importTaxonomy(TestFarm.Site(), file, true);
            Group back = GroupOf(copy);
            Assert.Empty(importer.ErrorMessages);
            foreach (Term term in g.TermSets.SelectMany(x => x.GetAllTerms()))
            {
                Term other = TermOf(back, term.Name);
                term.CustomProperties.TryGetValue("uri", out string uri);
                Assert.Equal(uri != null && uri.StartsWith("http") ? uri : "http://example.org/export/" + term.Id, other.CustomProperties["uri"]);
                // Labels are compared as sorted language+value+default strings, so order does not
                // matter but defaults must match.
                Assert.Equal(term.Labels.Select(x => x.Language + x.Value + x.IsDefaultForLanguage).OrderBy(x => x), other.Labels.Select(x => x.Language + x.Value + x.IsDefaultForLanguage).OrderBy(x => x));
                Assert.Equal(Parents(term), Parents(other));
                Assert.Equal(term.GetDescription(1033), other.GetDescription(1033));
                // Only counts are compared, because related GUIDs differ between the two groups.
                Assert.Equal(TermTools.getRelatedGUIDs(term).Length, TermTools.getRelatedGUIDs(other).Length);
            }
        }
    }

    [Fact]
    public void ImportFromAListItemRecordsStoreAndGroupOnTheItemAndABlankGroupIsANewOne()
    {
        SPWeb web = TestFarm.Site().RootWeb;
        // The list gets text fields with internal names DeployedToTermstore and DeployedToGroup
        // and titles "Deployed to termstore" and "Deployed to group". The assertions read one
        // value by title and one by internal name.
        SPList list = web.Lists[web.Lists.Add("Ontologies " + NewName(), "", SPListTemplateType.DocumentLibrary)];
        foreach (string name in new[] { "termstore", "group" })
        {
            SPField field = list.Fields.GetField(list.Fields.Add("DeployedTo" + char.ToUpper(name[0]) + name.Substring(1), SPFieldType.Text, false));
            field.Title = "Deployed to " + name;
            field.Update();
        }
        SPListItem item = list.RootFolder.Files.Add("animals.ttl", System.Text.Encoding.UTF8.GetBytes(Animals)).Item;

        // An empty group name makes the importer create a new group and record it on the item.
        new SkosImporter("Managed Metadata Service", "").importTaxonomy(TestFarm.Site(), item, true);

        SPListItem stored = TestFarm.Site().RootWeb.Lists[list.Title].GetItemById(item.ID);
        Assert.Equal("Managed Metadata Service", stored["Deployed to termstore"]);
        // The created group's name is "New Group-" plus exactly five lowercase hex digits.
        Assert.Matches("^New Group-[0-9a-f]{5}$", (string)stored["DeployedToGroup"]);
        Assert.NotNull(TermOf(GroupOf((string)stored["DeployedToGroup"]), "Dog"));
    }
}
