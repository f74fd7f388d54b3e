using System.Linq;
using Microsoft.SharePoint;

namespace Grasp.ServiceLibrary.Maintenance
{
    /// <summary>
    /// The site content type "OntologyMetadata" (a document) whose fields record where an ontology
    /// file of a library was imported: DeployedToTermstore and DeployedToGroup.
    /// </summary>
    public static class Initialize
    {
        private const string CONTENT_TYPE = "OntologyMetadata";
        private const string GROUP = "Ontology";
        private static readonly string[][] FIELDS =
        {
            new[] { "DeployedToTermstore", "Deployed to termstore" },
            new[] { "DeployedToGroup", "Deployed to group" }
        };

        /// <summary>Creates the fields and the content type on the site's root web, where missing.</summary>
        public static void initializeOntologyMetadataCT(SPSite site)
        {
            SPWeb web = site.RootWeb;
            foreach (string[] field in FIELDS)
            {
                if (web.Fields.ContainsField(field[0]))
                    continue;
                SPField created = web.Fields.GetFieldByInternalName(web.Fields.Add(field[0], SPFieldType.Text, false));
                created.Title = field[1];
                created.Group = GROUP;
                created.Update();
            }
            if (web.ContentTypes[CONTENT_TYPE] != null)
                return;
            SPContentType contentType = new SPContentType(SPBuiltInContentTypeId.Document, web.ContentTypes, CONTENT_TYPE);
            contentType.Group = GROUP;
            foreach (string[] field in FIELDS)
                contentType.FieldLinks.Add(new SPFieldLink(web.Fields.GetFieldByInternalName(field[0])));
            web.ContentTypes.Add(contentType);
        }

        /// <summary>Removes the content type from the site's lists and root web, then its fields.</summary>
        public static void deleteOntologyMetadataCT(SPSite site)
        {
            SPWeb web = site.RootWeb;
            foreach (SPList list in web.Lists.Where(x => x.ContentTypes[CONTENT_TYPE] != null))
                list.ContentTypes.Delete(list.ContentTypes[CONTENT_TYPE].Id);
            if (web.ContentTypes[CONTENT_TYPE] != null)
                web.ContentTypes.Delete(web.ContentTypes[CONTENT_TYPE].Id);
            foreach (string[] field in FIELDS)
                if (web.Fields.ContainsField(field[0]))
                    web.Fields.Delete(field[0]);
        }
    }
}
