/*
 * Handles list item events by passing each one to the UploadOntologyListener base, except on webs
 * where a feature with one particular definition id is activated. On those webs every overridden
 * event is left without action. The check runs on each event against properties.Web.Features and
 * compares ids as strings. Guid.ToString gives lowercase hyphenated text, so the literal must stay
 * in that form to match.
 */
using Grasp.ServiceLibrary.Listeners;
using Microsoft.SharePoint;
using System.Linq;

namespace TermManager.UploadOntology
{
    /// <summary>
    /// List Item Events
    /// </summary>
    public class UploadOntology : UploadOntologyListener
    {
        #region Metoder

        #region Sharepoint 2013
        /// <summary>
        /// The empty block lets the event proceed with no listener work while that feature is
        /// active on the web.
        /// </summary>
        public override void ItemAdding(SPItemEventProperties properties)
        {
            if(properties.Web.Features.Any(x => x.DefinitionId.ToString() == "0405ef4b-55a2-4c76-aea6-a76c6f8d2fa3"))
            {}
            else
                base.ItemAdding(properties);
        }

        public override void ItemUpdating(SPItemEventProperties properties)
        {
            // Unlike the other overrides, this one delegates to ItemUpdatingHandler with false
            // rather than to the base ItemUpdating.
            if (properties.Web.Features.Any(x => x.DefinitionId.ToString() == "0405ef4b-55a2-4c76-aea6-a76c6f8d2fa3"))
            { }
            else
                base.ItemUpdatingHandler(properties, false);
        }

        public override void ItemDeleting(SPItemEventProperties properties)
        {
            if (properties.Web.Features.Any(x => x.DefinitionId.ToString() == "0405ef4b-55a2-4c76-aea6-a76c6f8d2fa3"))
            { }
            else
                base.ItemDeleting(properties);
        }

        public override void ItemCheckingIn(SPItemEventProperties properties)
        {
            if (properties.Web.Features.Any(x => x.DefinitionId.ToString() == "0405ef4b-55a2-4c76-aea6-a76c6f8d2fa3"))
            { }
            else
                base.ItemCheckingIn(properties);
        }

        public override void ItemCheckingOut(SPItemEventProperties properties)
        {
            if (properties.Web.Features.Any(x => x.DefinitionId.ToString() == "0405ef4b-55a2-4c76-aea6-a76c6f8d2fa3"))
            { }
            else
                base.ItemCheckingOut(properties);
        }

        public override void ItemUncheckingOut(SPItemEventProperties properties)
        {
            if (properties.Web.Features.Any(x => x.DefinitionId.ToString() == "0405ef4b-55a2-4c76-aea6-a76c6f8d2fa3"))
            { }
            else
                base.ItemUncheckingOut(properties);
        }

        public override void ItemAdded(SPItemEventProperties properties)
        {
            if (properties.Web.Features.Any(x => x.DefinitionId.ToString() == "0405ef4b-55a2-4c76-aea6-a76c6f8d2fa3"))
            { }
            else
                base.ItemAdded(properties);
        }

        public override void ItemUpdated(SPItemEventProperties properties)
        {
            if (properties.Web.Features.Any(x => x.DefinitionId.ToString() == "0405ef4b-55a2-4c76-aea6-a76c6f8d2fa3"))
            { }
            else
                base.ItemUpdated(properties);
        }

        public override void ItemDeleted(SPItemEventProperties properties)
        {
            if (properties.Web.Features.Any(x => x.DefinitionId.ToString() == "0405ef4b-55a2-4c76-aea6-a76c6f8d2fa3"))
            { }
            else
                base.ItemDeleted(properties);
        }
        #endregion
        #endregion
    }
}
