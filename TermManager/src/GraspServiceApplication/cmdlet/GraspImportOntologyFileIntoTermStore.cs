/*
 * Imports an ontology file into a SharePoint term store group through SkosImporter.
 * UpdateDataObject first settles its inputs: with -Feature the file name is resolved under the
 * features folder, an empty term store or group gets a default, and a site is taken from
 * GraspTools.getAnySite. It then calls initSupportedLanguages and importTaxonomy on one importer,
 * in that order, with the same term store name.
 */
using System;
using Microsoft.SharePoint.PowerShell;
using System.Management.Automation;
using Microsoft.SharePoint.Administration;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using System.IO;
using System.Linq.Expressions;
using Grasp.ServiceLibrary.Data;
using Grasp.ServiceLibrary.Tools;
using Microsoft.SharePoint.Utilities;

namespace GraspServiceApplication.cmdlet
{
    [Cmdlet(VerbsCommon.Push, "GraspImportOntologyFileIntoTermStore", SupportsShouldProcess = false)]
    [Guid("f965d185-bb34-47da-8e7b-1df72d886ddb")]
    class GraspImportOntologyFileIntoTermStore : SPSetCmdletBase<SPFarm>
    {
        //MANDATORY
        [Parameter(Mandatory=true, ValueFromPipeline=false, Position=0)]
        public string File
        {
            get { return file; }
            set { file = value; }
        }
        string file;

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

        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        public SwitchParameter Feature {
            get { return feature; }
            set { feature = value; }
        }
        SwitchParameter feature;
        protected override void UpdateDataObject()
        {
            if (this.Feature)
            {
                // The path is rewritten in place relative to TEMPLATE\FEATURES of the version 15
                // setup directory, so "MyFeature\onto.rdf" names that file inside the feature
                // folder; the rewritten path is what gets printed and imported.
                this.File = SPUtility.GetVersionedGenericSetupPath(@"TEMPLATE\FEATURES\" + this.File, 15);
            }

            if (this.TermStore == null || "".Equals(this.TermStore))
            {
                this.TermStore = "Managed Metadata Service";
            }

            if (this.Group == null || "".Equals(this.Group))
            {
                // Five hex digits of a new GUID, e.g. "New Group-3f2a9", so each call without
                // -Group names a different group.
                this.Group = "New Group-" + Guid.NewGuid().ToString("N").Substring(0, 5);
            }

            // Passed unchanged to importTaxonomy; no parameter of this cmdlet sets it.
            Boolean mandatory = true;

            SPSite site = GraspTools.getAnySite(true);

            Console.WriteLine("Importing ontology file into termstore...");
            Console.WriteLine("\tTermstore=" + this.TermStore);
            Console.WriteLine("\tGroup    =" + this.Group);
            Console.WriteLine("\tSite     =" + site);
            Console.WriteLine("\tFile     =" + this.File);
            Console.WriteLine("\tFeature ==" + Feature);
            SkosImporter converter = new SkosImporter(this.TermStore, this.Group);
            converter.initSupportedLanguages(this.TermStore, site);
            converter.importTaxonomy(site, File, mandatory);
            Console.WriteLine("done.");
        }
    }
}
