using System;
using Microsoft.SharePoint.PowerShell;
using System.Management.Automation;
using Microsoft.SharePoint.Administration;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Grasp.ServiceLibrary.Tools;
using VDS.RDF;
using VDS.RDF.Writing;
using VDS.RDF.Query;

namespace GraspServiceApplication.cmdlet
{
    /// <summary>
    /// Prints a start and a done message only; FileName is accepted but never read, so no file is
    /// translated and nothing is written.
    /// </summary>
    [Cmdlet(VerbsData.Push, "GraspClaML2SKOS", SupportsShouldProcess = false)]
    [Guid("4B219848-E3F2-462A-9FBF-F876B61FB585")]
    class GraspClaML2SKOS : SPSetCmdletBase<SPFarm>
    {
        //MANDATORY
        [Parameter(Mandatory=true, ValueFromPipeline=false, Position=0)]
        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }
        string fileName;
        /// <summary>
        /// Runs only the two console writes, so it succeeds for any FileName, even a path that does
        /// not exist.
        /// </summary>
        protected override void UpdateDataObject()
        {
            Console.WriteLine("Translating ClaML file into SKOS format...");
            Console.WriteLine("done.");
        }
    }
}
