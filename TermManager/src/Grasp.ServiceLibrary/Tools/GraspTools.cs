using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Taxonomy;

namespace Grasp.ServiceLibrary.Tools
{
    public static class GraspTools
    {
        /// <summary>
        /// The first site collection of the farm's content web applications, for code that runs
        /// outside a request (cmdlets). With elevated set, it is looked up with elevated privileges.
        /// </summary>
        public static SPSite getAnySite(bool elevated)
        {
            SPSite site = null;
            SPSecurity.CodeToRunElevated find = delegate ()
            {
                site = SPWebService.ContentService.WebApplications.SelectMany(app => app.Sites).FirstOrDefault();
            };
            if (elevated)
                SPSecurity.RunWithElevatedPrivileges(find);
            else
                find();
            if (site == null)
                throw new InvalidOperationException("The farm has no site collection.");
            return site;
        }

        /// <summary>Every managed metadata field of the site's root web and of its lists.</summary>
        public static List<ManagedMetadataProperty> getAllManagedMetadataProperties(SPSite site)
        {
            SPWeb web = site.RootWeb;
            return web.Fields.OfType<TaxonomyField>().Select(x => new ManagedMetadataProperty(x, null))
                .Concat(web.Lists.SelectMany(list => list.Fields.OfType<TaxonomyField>().Select(x => new ManagedMetadataProperty(x, list))))
                .ToList();
        }
    }
}
