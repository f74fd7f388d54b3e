/*
 * Checks that readHTMLContent wraps a page from the ICD-10 zip archive in a navigation bar, and
 * that its up link points to the parent term's page. The constructor runs before each test. It
 * builds a term set in the first term store and gives its terms "uri" custom properties under a
 * namespace unique to the instance. It then writes a zip with the single entry A/A00.html to the
 * hive path the service reads. The tests pass a term's uri and look at the bar that comes back.
 */
using System;
using System.IO;
using System.Text;
using ICD10_Services;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.Utilities;
using Xunit;

public class ICD10ServicesTests
{
    readonly TermStore store;
    /// <summary>
    /// A fresh namespace per instance keeps these uris from matching terms that earlier instances
    /// left in the shared store.
    /// </summary>
    readonly string ns = "http://example.org/" + Guid.NewGuid().ToString("N") + "#";

    public ICD10ServicesTests()
    {
        SPSite site = TestFarm.Site();
        SPContext.Current = SPContext.GetContext(site.RootWeb);
        store = new TaxonomySession(site).TermStores[0];
        TermSet set = TestFarm.NewTermSet(store);
        Term chapter = set.CreateTerm("Intestinal infectious diseases", 1033);
        chapter.SetCustomProperty("uri", ns + "A00-A09");
        chapter.CreateTerm("Cholera", 1033).SetCustomProperty("uri", ns + "A00");
        // The parent "Unlinked" gets no uri, so B00 is a child whose parent cannot be turned into
        // a page.
        set.CreateTerm("Unlinked", 1033).CreateTerm("Child of unlinked", 1033).SetCustomProperty("uri", ns + "B00");
        store.CommitAll();

        string archive = SPUtility.GetVersionedGenericSetupPath(@"TEMPLATE\FEATURES\ICD10_ICD10\ICD10Content\ICD_10-v2.ZIP", 15);
        Directory.CreateDirectory(Path.GetDirectoryName(archive));
        // The lock stops two constructors in this process from writing the same archive file at
        // once.
        lock (typeof(ICD10ServicesTests))
            using (var zip = new ZipOutputStream(File.Create(archive)))
            {
                zip.PutNextEntry(new ZipEntry("A/A00.html"));
                byte[] bytes = Encoding.UTF8.GetBytes("<h1>A00 Cholera</h1>");
                zip.Write(bytes, 0, bytes.Length);
            }
    }

    [Fact]
    public void PageOfAChildTermLinksUpToItsParentsPage()
    {
        string html = ICD10ServiceMain.readHTMLContent(store.Id.ToString(), "A/A00.html", ns + "A00");

        Assert.StartsWith("<div class=\"htmlcontent\"><div class=\"icd10_navigationBar\"><a title=\"Home\">", html);
        // Parent uri ns+"A00-A09" is expected to become the href "A/A00-A09.html": the part after
        // '#' plus ".html", in the folder of the entry that was read.
        Assert.Contains("<a title=\"Nach oben\"><div class=\"icd10_up_button\" href=\"A/A00-A09.html\"></div></a></div><h1>A00 Cholera</h1></div>", html);
    }

    [Fact]
    public void NoUpLinkForARootTermAParentWithoutUriOrAnEmptyUri()
    {
        // Three cases: the chapter has no parent term, B00's parent has no uri, and "" matches no
        // term. None of them gets an up link, but each still gets the forward link.
        foreach (string uri in new[] { ns + "A00-A09", ns + "B00", "" })
        {
            string html = ICD10ServiceMain.readHTMLContent(store.Id.ToString(), "A/A00.html", uri);
            Assert.DoesNotContain("Nach oben", html);
            Assert.Contains("Vorwärts", html);
        }
    }

    [Fact]
    public void EntryMissingFromTheArchiveThrows()
    {
        // An entry name that is not in the zip surfaces as ArgumentException.
        Assert.Throws<ArgumentException>(() => ICD10ServiceMain.readHTMLContent(store.Id.ToString(), "Z/Z99.html", ns + "A00"));
    }
}
