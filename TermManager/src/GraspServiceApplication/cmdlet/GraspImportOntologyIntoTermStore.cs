/*
 * Imports an ontology held as a SharePoint list item into a term store group through SkosImporter.
 * Url both opens the site and, as a path, locates the item; the site and web are disposed when the
 * import returns. Unlike the file-based cmdlet, Group gets no default here and
 * initSupportedLanguages is not called.
 */
using System;
using Microsoft.SharePoint.PowerShell;
using System.Management.Automation;
using Microsoft.SharePoint.Administration;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Grasp.ServiceLibrary.Data;

namespace GraspServiceApplication.cmdlet
{
    [Cmdlet(VerbsCommon.Push, "GraspImportOntologyIntoTermStore", SupportsShouldProcess = false)]
    [Guid("d772b7e2-251c-44d4-badd-4b39e316a4b6")]
    class GraspImportOntologyIntoTermStore : SPSetCmdletBase<SPFarm>
    {
        //MANDATORY
        [Parameter(Mandatory=true, ValueFromPipeline=false, Position=0)]
        public string Url
        {
            get { return url; }
            set { url = value; }
        }
        string url;

        [Parameter(Mandatory = true, ValueFromPipeline = false, Position = 1)]
        public string TermStore
        {
            get { return termStore; }
            set { termStore = value; }
        }
        string termStore;

        [Parameter(Mandatory = false, ValueFromPipeline = false, Position = 2)]
        public string Group
        {
            get { return group; }
            set { group = value; }
        }
        string group;
        protected override void UpdateDataObject()
        {
            Console.WriteLine("Importing ontology into termstore...");
            Console.WriteLine("\tTermstore=" + this.TermStore);
            Console.WriteLine("\tGroup=" + this.Group);
            Console.WriteLine("\tUrl=" + this.Url);

            // Opened with the system account token, so the item is read regardless of the caller's
            // own rights.
            using (SPSite site = new SPSite(this.Url, SPUserToken.SystemAccount))
            {
                using SPWeb web = site.OpenWeb();
                SPListItem item = web.GetListItem(new Uri(this.Url).AbsolutePath);
                Boolean mandatory = true;

                SkosImporter converter = new SkosImporter(this.TermStore, this.Group);
                converter.importTaxonomy(site, item, mandatory);
            }
            Console.WriteLine("done.");
        }
    }
}
