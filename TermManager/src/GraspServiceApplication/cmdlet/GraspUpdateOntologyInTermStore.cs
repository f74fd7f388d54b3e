/*
 * Defines a PowerShell cmdlet that finds the list item at a site URL and passes it, with a term
 * store name and a group name, to SkosImporter.updateTaxonomy. After the parameters are bound, the
 * base class calls UpdateDataObject, which opens the site, resolves the item, builds the importer
 * and runs the update with every option flag set to true.
 */
using System;
using System.Management.Automation;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.PowerShell;
using Grasp.ServiceLibrary.Data;
using Grasp.ServiceLibrary.Tools;

namespace GraspServiceApplication.cmdlet
{
    [Cmdlet(VerbsCommon.Push, "GraspUpdateOntologyInTermStore", SupportsShouldProcess = false)]
    [Guid("23f4e129-038b-40de-98c7-7a65db0b5b43")]
    internal class GraspUpdateOntologyInTermStore : SPSetCmdletBase<SPFarm>
    {
        [Parameter(Mandatory = true, ValueFromPipeline = false, Position = 0)]
        public string Url { get; set; }
        [Parameter(Mandatory = true, ValueFromPipeline = false, Position = 1)]
        public string TermStore { get; set; }
        [Parameter(Mandatory = true, ValueFromPipeline = false, Position = 2)]
        public string Group { get; set; }

        protected override void UpdateDataObject()
        {
            Console.WriteLine("Updating ontology in termstore...");
            // The site is opened with the system account token, so the item lookup and the update
            // run with that account's rights. The site and the web are both disposed when this
            // block exits.
            using (SPSite site = new SPSite(Url, SPUserToken.SystemAccount))
            {
                using SPWeb web = site.OpenWeb();
                // Only the path part of Url is used to find the item, so for a full URL ending in
                // /sites/a/onto.rdf, the path /sites/a/onto.rdf is passed.
                SPListItem item = web.GetListItem(new Uri(Url).AbsolutePath);


                if (TermStore != null || !"".Equals(TermStore))
                {
                    Console.WriteLine("\ttermstore=" + TermStore);
                    if (Group != null || !"".Equals(Group))
                    {
                        // These five flags are passed to updateTaxonomy by position, so the order
                        // of the arguments on the call decides which option each value sets.
                        bool createTerms = true;
                        bool addMissingLanguages = true;
                        bool addSynonyms = true;
                        bool addTranslations = true;
                        bool updateInDb = true;

                        Console.WriteLine("\tgroup=" + Group);
                        Console.WriteLine("\tUrl=" + Url);

                        SkosImporter skosImporter = new SkosImporter(TermStore, Group);
                        skosImporter.updateTaxonomy(site, item, createTerms, addMissingLanguages, addSynonyms, addTranslations, updateInDb);

                    }
                    else
                    {
                        Console.WriteLine("Error: ontology-item does not have an associated Group.");
                    }
                }
                else
                {
                    Console.WriteLine("Error: ontology-item does not have an associated Termstore.");
                }
            }
            Console.WriteLine("done.");
        }
    }
}
