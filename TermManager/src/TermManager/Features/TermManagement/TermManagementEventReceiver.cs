/*
 * Creates the OntologyMetadata content type when the feature is activated on a site collection. On
 * uninstall, it removes that content type from each site collection where the feature is still
 * active, and it logs errors instead of rethrowing them.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Taxonomy;
using Grasp.ServiceLibrary.Maintenance;
using Grasp.ServiceLibrary.Tools;
using Grasp.ServiceLibrary.Data;


namespace TermManager.Features.TermManagement
{
    [Guid("296cd727-d7ee-4f7e-bb2b-5bc1f8419ff1")]
    public class TermManagementEventReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // The feature is expected to be site-scoped. A parent that is not an SPSite makes this
            // cast throw.
            SPSite site = (SPSite)properties.Feature.Parent;
            Grasp.ServiceLibrary.Maintenance.Initialize.initializeOntologyMetadataCT(site);
        }


        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            try
            {
                // uninstalling hands no feature to the receiver: the sites where it is active are queried
                foreach (SPFeature feature in SPWebService.ContentService.QueryFeatures(properties.Definition.Id))
                    Grasp.ServiceLibrary.Maintenance.Initialize.deleteOntologyMetadataCT((SPSite)feature.Parent);
            }
            catch (Exception e)
            {
                // A single try covers the whole loop, so the first failure ends it and the sites
                // after it are skipped.
                Logger.error("Error when deleting 'OntologyMetadata' content type: " + e.Message);
            }
        }
    }
}
