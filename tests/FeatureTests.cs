/*
 * Drives features through the shell. Activating TermManagement must add the OntologyMetadata
 * content type with its two fields, and uninstalling must take them away. With TermManager active,
 * a document library must refuse unreadable ontology uploads and updates while another feature,
 * identified only by its id, is not active on the web.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;
using Xunit;

/// <summary>Feature activation and the ontology library receivers, in the stand-in management shell.</summary>
public class FeatureTests
{
    [Fact]
    public void ActivatingCreatesTheOntologyContentTypeAndUninstallingRemovesIt()
    {
        CmdletTests.Shell("Enable-SPFeature TermManagement -Url " + TestFarm.Url);
        SPWeb web = TestFarm.Site().RootWeb;
        SPContentType contentType = web.ContentTypes["OntologyMetadata"];
        // Titles are sorted, so the check ignores field order.
        Assert.Equal(new[] { "Deployed to group", "Deployed to termstore" }, contentType.Fields.Select(x => x.Title).OrderBy(x => x));
        Assert.Equal("DeployedToTermstore", web.Fields["Deployed to termstore"].InternalName);

        CmdletTests.Shell("Uninstall-SPFeature TermManagement");
        // RootWeb is read again to see the state after uninstalling.
        web = TestFarm.Site().RootWeb;
        Assert.Null(web.ContentTypes["OntologyMetadata"]);
        Assert.False(web.Fields.ContainsField("DeployedToGroup"));
        Assert.Null(TestFarm.Site().Features[SPFarm().FeatureDefinitions["TermManagement"].Id]);
    }

    static Microsoft.SharePoint.Administration.SPFarm SPFarm() => Microsoft.SharePoint.Administration.SPFarm.Local;

    [Fact]
    public void LibraryRefusesAnUnreadableOntologyUnlessTheOtherFeatureIsActive()
    {
        CmdletTests.Shell("Enable-SPFeature TermManager -Url " + TestFarm.Url);
        SPWeb web = TestFarm.Site().RootWeb;
        SPList list = web.Lists[web.Lists.Add("Receivers " + Guid.NewGuid().ToString("N"), "", SPListTemplateType.DocumentLibrary)];
        byte[] valid = Encoding.UTF8.GetBytes(ImporterTests.Animals), broken = Encoding.UTF8.GetBytes("<rdf:RDF this is broken");

        list.RootFolder.Files.Add("animals.ttl", valid);
        // A .txt file isn't checked, so its broken content is accepted.
        list.RootFolder.Files.Add("notes.txt", broken);
        var refused = Assert.Throws<SPException>(() => list.RootFolder.Files.Add("broken.rdf", broken));
        Assert.StartsWith("The ontology can't be uploaded: broken.rdf is not a readable ontology", refused.Message);
        // Replacing a valid ontology with broken content is refused with a different message from
        // a refused new upload.
        refused = Assert.Throws<SPException>(() => list.RootFolder.Files.Add("animals.ttl", broken));
        Assert.StartsWith("The ontology can't be updated", refused.Message);

        // The list is fetched again to show that the refused uploads left nothing behind and that
        // animals.ttl kept its first bytes.
        list = TestFarm.Site().RootWeb.Lists[list.Title];
        Assert.Equal(new[] { "animals.ttl", "notes.txt" }, list.Items.Select(x => x.Name).OrderBy(x => x));
        Assert.Equal(valid, list.Items.First(x => x.Name == "animals.ttl").File.OpenBinary());

        Guid other = new Guid("0405ef4b-55a2-4c76-aea6-a76c6f8d2fa3");
        web.Features.Add(other);
        try
        {
            // With that feature active, the same broken upload must go through.
            list.RootFolder.Files.Add("broken.rdf", broken);
        }
        finally
        {
            // Both features are removed even if the upload throws, so later tests start without
            // them.
            web.Features.Remove(other);
            CmdletTests.Shell("Uninstall-SPFeature TermManager");
        }
    }
}
