using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Grasp.ServiceLibrary.Maintenance;

namespace TermManager.Features.TermManager
{
    /// <summary>
    /// This class handles events raised during feature activation and uninstallation.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("7afbdfc0-1a4d-4691-b37a-30980ab1bf72")]
    public class TermManagerEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Occurs after a Feature is activated.
        /// </summary>
        /// <param name="properties">An SPFeatureReceiverProperties object that represents the properties of the event handler.</param>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // The cast assumes the feature is site-collection scoped; under any other scope
            // Feature.Parent is not an SPSite and the cast throws.
            var currentSite = (SPSite)properties.Feature.Parent;
            Initialize.initializeOntologyMetadataCT(currentSite);
        }

        /// <summary>
        /// Cleanup runs on uninstall rather than on deactivation, so deactivating alone leaves the
        /// ontology metadata content type in place.
        /// </summary>
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            // uninstalling hands no feature to the receiver: the sites where it is active are queried
            foreach (SPFeature feature in SPWebService.ContentService.QueryFeatures(properties.Definition.Id))
                Initialize.deleteOntologyMetadataCT((SPSite)feature.Parent);
        }
    }          
}
