// Stand-in for SharePoint's Management Shell (not SharePoint): Enable-SPFeature and
// Uninstall-SPFeature over the feature definitions in the hive.
using System.Management.Automation;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.PowerShell
{
    /// <summary>Activates a feature (by folder name) on the site collection or web at Url, running its receiver.</summary>
    [Cmdlet(VerbsLifecycle.Enable, "SPFeature")]
    public class EnableSPFeature : PSCmdlet
    {
        [Parameter(Mandatory = true, Position = 0)]
        public string Identity { get; set; }

        [Parameter(Mandatory = true)]
        public string Url { get; set; }

        protected override void ProcessRecord()
        {
            SPFeatureDefinition definition = SPFarm.Local.FeatureDefinitions[Identity];
            SPSite site = new SPSite(Url);
            (definition.Scope == SPFeatureScope.Web ? site.OpenWeb().Features : site.Features).Add(definition.Id);
        }
    }

    /// <summary>Uninstalls a feature (by folder name): FeatureUninstalling runs wherever it is active.</summary>
    [Cmdlet(VerbsLifecycle.Uninstall, "SPFeature")]
    public class UninstallSPFeature : PSCmdlet
    {
        [Parameter(Mandatory = true, Position = 0)]
        public string Identity { get; set; }

        protected override void ProcessRecord()
        {
            SPFarm.Local.FeatureDefinitions.Remove(SPFarm.Local.FeatureDefinitions[Identity].Id, true);
        }
    }
}
