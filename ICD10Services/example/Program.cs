// README example for ICD10_Services: a parent and a child term carrying "uri" custom properties,
// a small ICD-10-like archive at the hive path the library reads, then one rendered page.
using System;
using System.IO;
using System.Linq;
using System.Text;
using ICD10_Services;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.Utilities;

// Takes the first site collection of the first web application in the farm's content service, so
// the farm needs at least one site collection.
SPSite site = SPWebService.ContentService.WebApplications.First().Sites[0];
// Gives this console process an SPContext on the site's root web, since it has none of its own.
SPContext.Current = SPContext.GetContext(site.RootWeb);

TermStore store = new TaxonomySession(site).TermStores[0];
// Reuses the group, its first term set and the first terms when they exist, so running the example
// again adds nothing new; only missing items are created, with labels in language 1033.
Group group = store.Groups.FirstOrDefault(g => g.Name == "ICD-10 example") ?? store.CreateGroup("ICD-10 example");
TermSet set = group.TermSets.FirstOrDefault() ?? group.CreateTermSet("ICD-10");
Term chapter = set.Terms.FirstOrDefault() ?? set.CreateTerm("Intestinal infectious diseases", 1033);
// The "uri" values are set on every run, whether the terms were just created or already existed.
chapter.SetCustomProperty("uri", "http://example.org/icd10#A00-A09");
Term cholera = chapter.Terms.FirstOrDefault() ?? chapter.CreateTerm("Cholera", 1033);
cholera.SetCustomProperty("uri", "http://example.org/icd10#A00");
// Nothing made or changed in the term store is saved until this commit.
store.CommitAll();

// CreateDirectory makes any missing feature folders, and File.Create below replaces an archive
// left by an earlier run.
string archive = SPUtility.GetVersionedGenericSetupPath(@"TEMPLATE\FEATURES\ICD10_ICD10\ICD10Content\ICD_10-v2.ZIP", 15);
Directory.CreateDirectory(Path.GetDirectoryName(archive));
// Disposing the zip stream finishes the archive and closes the file, so this block must end before
// the archive is read on the last line.
using (var zip = new ZipOutputStream(File.Create(archive)))
{
    // The entry names keep the "A/" folder, and the second one is the exact name passed to
    // readHTMLContent below.
    foreach (var (name, html) in new[] { ("A/A00-A09.html", "<h1>A00-A09 Intestinal infectious diseases</h1>"), ("A/A00.html", "<h1>A00 Cholera</h1>") })
    {
        zip.PutNextEntry(new ZipEntry(name));
        byte[] bytes = Encoding.UTF8.GetBytes(html);
        zip.Write(bytes, 0, bytes.Length);
    }
}

// Passes the term store's id, the entry name written above and the uri set on the cholera term,
// then prints the string that comes back.
Console.WriteLine(ICD10ServiceMain.readHTMLContent(store.Id.ToString(), "A/A00.html", "http://example.org/icd10#A00"));
