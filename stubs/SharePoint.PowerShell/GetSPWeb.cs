// Stand-in for SharePoint's Management Shell (not SharePoint): Get-SPWeb, the web at a URL.
using System.Management.Automation;

namespace Microsoft.SharePoint.PowerShell
{
    /// <summary>Writes the web of the site collection at Identity (a URL) to the pipeline.</summary>
    [Cmdlet(VerbsCommon.Get, "SPWeb")]
    public class GetSPWeb : PSCmdlet
    {
        [Parameter(Mandatory = true, Position = 0)]
        public string Identity { get; set; }

        protected override void ProcessRecord() => WriteObject(new SPSite(Identity).OpenWeb());
    }
}
