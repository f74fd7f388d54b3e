// Stand-in for SharePoint's Management Shell (not SharePoint): the base class of the project's cmdlets.
using System.Management.Automation;

namespace Microsoft.SharePoint.PowerShell
{
    /// <summary>A cmdlet that changes an object of the farm: its work is UpdateDataObject.</summary>
    public abstract class SPSetCmdletBase<TCmdletObject> : PSCmdlet where TCmdletObject : class
    {
        protected abstract void UpdateDataObject();

        protected override void ProcessRecord() => UpdateDataObject();
    }
}
