using System;
using System.IO;
using System.Linq;
using Grasp.ServiceLibrary.Data;
using Grasp.ServiceLibrary.Tools;
using Microsoft.SharePoint;

namespace Grasp.ServiceLibrary.Listeners
{
    /// <summary>
    /// Checks an ontology file (SKOS in an RDF syntax, or TBX, by its extension) added to or
    /// updated in a library and refuses one that can't be read, sending the browser to
    /// UploadOntologyErrorHandler.aspx with the reason. Other files pass.
    /// </summary>
    public class UploadOntologyListener : SPItemEventReceiver
    {
        private static readonly string[] RDF_EXTENSIONS = { ".rdf", ".rdfs", ".skos", ".owl", ".nt", ".n3", ".trix", ".trig", ".ttl" };

        public override void ItemAdding(SPItemEventProperties properties)
        {
            ItemUpdatingHandler(properties, true);
        }

        public override void ItemUpdating(SPItemEventProperties properties)
        {
            ItemUpdatingHandler(properties, false);
        }

        /// <summary>Checks the file at the event's AfterUrl; adding tells an upload from an update in the message.</summary>
        public void ItemUpdatingHandler(SPItemEventProperties properties, bool adding)
        {
            SPFile file = properties.Web.GetFile(properties.AfterUrl);
            string extension = Path.GetExtension(file.Name).ToLower();
            TermImporter importer;
            if (extension == ".tbx")
                importer = new TBXImporter("", "");
            else if (RDF_EXTENSIONS.Contains(extension))
                importer = new SkosImporter("", "");
            else
                return;
            try
            {
                using (Stream content = file.OpenBinaryStream())
                    importer.check(content, file.Name);
            }
            catch (Exception e)
            {
                string message = (adding ? "The ontology can't be uploaded: " : "The ontology can't be updated: ") + e.Message;
                Logger.error(message);
                properties.ErrorMessage = message;
                properties.Status = SPEventReceiverStatus.CancelWithRedirectUrl;
                properties.RedirectUrl = "/_layouts/15/TermManager/UploadOntologyErrorHandler.aspx?errorText=" + Uri.EscapeDataString(message);
            }
        }
    }
}
