/*
 * Defines a PowerShell cmdlet that writes a whole term store, one of its groups or one of its term
 * sets to a SKOS file. UpdateDataObject gets a site through GraspTools, opens a taxonomy session,
 * resolves the term store by name and builds a SkosExporter for the narrowest scope that Group and
 * Termset name. It then exports to File in XML format with all five flags set to true.
 */
using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.PowerShell;
using Grasp.ServiceLibrary.Tools;
using Microsoft.SharePoint.Taxonomy;
using Grasp.ServiceLibrary.Data;

namespace TermManager.cmdlet
{
    [Guid("90ba5046-a904-4f15-8ce5-5bd3f4d13e7d")]
    [Cmdlet(VerbsCommon.Push, "GraspExportOntologyFromTermStore", SupportsShouldProcess = false)]
    internal class GraspExportOntologyFromTermStore : SPSetCmdletBase<SPFarm>
    {
        [Parameter(Mandatory = true, ValueFromPipeline = false, Position = 0)]
        public string File { get; set; }
        [Parameter(Mandatory = false, ValueFromPipeline = false, Position = 1)]
        public string TermStore{ get; set; }
        [Parameter(Mandatory = false, ValueFromPipeline = false, Position = 2)]
        public string Group { get; set; }
        [Parameter(Mandatory = false, ValueFromPipeline = false, Position = 3)]
        public string Termset { get; set; }


        protected override void UpdateDataObject()
        {
            SPSite site = GraspTools.getAnySite(true);
            TaxonomySession session = new TaxonomySession(site);
            Console.WriteLine("Exporting SKOS file from termstore...");

            // With no TermStore given, the session's first term store is used, and its name is
            // written back into the parameter so later lookups and output use it.
            if(TermStore == null || "".Equals(TermStore))
            {
                TermStore = session.TermStores[0].Name;
            }

            // Names are compared with string.Equals, which needs an exact, case-sensitive match.
            TermStore termstore = session.TermStores.FirstOrDefault(x => x.Name.Equals(TermStore));
            SkosExporter exporter = null;
            // The parameters choose the scope. With no Group, the whole store is exported. With
            // Group alone, that group is exported. With Group and Termset, that term set is
            // exported. If Group is empty, Termset is ignored, so Group="" with Termset="Tags"
            // exports the whole store.
            if(Group == null || "".Equals(Group))
            {
                exporter = new SkosExporter(termstore);
            }else
            {
                if(Termset == null || "".Equals(Termset))
                {
                    Group group = termstore.Groups.FirstOrDefault(x => x.Name.Equals(Group)) ?? throw new ArgumentException("The group '" + Group + "' does not exist in the term store '" + TermStore + "'.");
                    exporter = new SkosExporter(group);
                }
                else
                {
                    Group group = termstore.Groups.FirstOrDefault(x => x.Name.Equals(Group)) ?? throw new ArgumentException("The group '" + Group + "' does not exist in the term store '" + TermStore + "'.");
                    // The term set is searched for only inside the resolved group.
                    TermSet termSet = group.TermSets.FirstOrDefault(x => x.Name.Equals(Termset)) ?? throw new ArgumentException("The term set '" + Termset + "' does not exist in the group '" + Group + "'.");
                    exporter = new SkosExporter(termSet);
                }
            }

            Console.WriteLine("Exporing SKOS file from termstore...");
            Console.WriteLine("\tSite     ="+site);
            Console.WriteLine("\tTermstore="+TermStore);
            Console.WriteLine("\tGroup    =" + Group);
            Console.WriteLine("\tTermset  =" + Termset);
            Console.WriteLine("\tFile     =" + File);

            exporter.exportTaxonomyAsSKOS(File, SkosExporter.FORMAT.XML, true, true, true, true, true);
            Console.WriteLine("done.");
        }
    }
}
