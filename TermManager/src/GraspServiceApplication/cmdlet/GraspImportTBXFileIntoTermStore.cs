/*
 * PowerShell cmdlet that imports a TBX file into a term store group. It fills in default store and
 * group names when they are empty, logs the settings, and passes the file and a site from
 * GraspTools to TBXImporter, which does the import.
 */
using System;
using System.IO;
using System.Management.Automation;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.PowerShell;
using Grasp.ServiceLibrary.Data;
using Grasp.ServiceLibrary.Tools;

namespace GraspServiceApplication.cmdlet
{
    [Cmdlet(VerbsCommon.Push, "GraspImportTBXFileIntoTermStore", SupportsShouldProcess = false)]
    [Guid("85010c0d-54b5-404a-a927-c23aca20a367")]
    internal class GraspImportTBXFileIntoTermStore : SPSetCmdletBase<SPFarm>
    {
        [Parameter(Mandatory = true, ValueFromPipeline = false, Position = 0)]
        public string File { get; set; }
        [Parameter(Mandatory = true, ValueFromPipeline = false, Position = 1)]
        public string TermStore { get; set; }
        [Parameter(Mandatory = false, ValueFromPipeline = false, Position = 2)]
        public string Group { get; set; }



        protected override void UpdateDataObject()
        {
            if(TermStore==null||"".Equals(TermStore))
            {
                // Fallback store name when none is supplied.
                TermStore = "Managed Metadata Service";
            }
            if(Group == null || "".Equals(Group))
            {
                // A missing group gets a new name with five hex digits from a fresh GUID, e.g.
                // "New Group-3f9a1", so repeated imports land in separate groups.
                Group = "New Group-"+Guid.NewGuid().ToString("N").Substring(0,5);
            }

            // Term creation is always on and cannot be set from the command line.
            bool createTerms = true;

            // The site is not chosen by the caller; it is whatever getAnySite returns.
            SPSite site = GraspTools.getAnySite(true);
            Console.WriteLine("Importing ontology file into termstore...");
            Console.WriteLine("\tTermstore=" + TermStore);
            Console.WriteLine("\tGroup    =" + Group);
            Console.WriteLine("\tSite     =" + site);
            Console.WriteLine("\tFile     =" + File);



            // This must come after the defaults above, so the importer gets the final store and
            // group names rather than null or empty ones.
            TBXImporter tbxImporter = new TBXImporter(TermStore, Group);
            tbxImporter.importTaxonomy(site, File, createTerms);

            Console.WriteLine("done.");
        }
    }
}
