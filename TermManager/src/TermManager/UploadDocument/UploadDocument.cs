using System.Linq;
using Microsoft.SharePoint;
using Grasp.ServiceLibrary.Listeners;

namespace TermManager.UploadDocument
{
    /// <summary>
    /// Every override applies the same check before delegating, so a handler added here without it
    /// would process items twice when the other feature is active.
    /// </summary>
    public class UploadDocument : UploadOntologyListener
    {
        public override void ItemAdding(SPItemEventProperties properties)
        {
            // When the feature with this definition ID is active on the web, the event is left
            // entirely to that feature and this receiver does nothing; otherwise the base listener
            // handles it.
            if (properties.Web.Features.Any(x => x.DefinitionId.ToString() == "0405ef4b-55a2-4c76-aea6-a76c6f8d2fa3")) { } else
            base.ItemAdding(properties);
        }

        public override void ItemUpdating(SPItemEventProperties properties)
        {
            // The update path goes through ItemUpdatingHandler with false instead of
            // base.ItemUpdating, so the override stays tied to that handler's signature.
            if (properties.Web.Features.Any(x => x.DefinitionId.ToString() == "0405ef4b-55a2-4c76-aea6-a76c6f8d2fa3")) { } else
            base.ItemUpdatingHandler(properties, false);
        }

        public override void ItemDeleting(SPItemEventProperties properties)
        {
            if (properties.Web.Features.Any(x => x.DefinitionId.ToString() == "0405ef4b-55a2-4c76-aea6-a76c6f8d2fa3")) { } else
            base.ItemDeleting(properties);
        }

        public override void ItemCheckingIn(SPItemEventProperties properties)
        {
            if (properties.Web.Features.Any(x => x.DefinitionId.ToString() == "0405ef4b-55a2-4c76-aea6-a76c6f8d2fa3")) { } else
            base.ItemCheckingIn(properties);
        }

        public override void ItemCheckingOut(SPItemEventProperties properties)
        {
            if (properties.Web.Features.Any(x => x.DefinitionId.ToString() == "0405ef4b-55a2-4c76-aea6-a76c6f8d2fa3")) { } else
            base.ItemCheckingOut(properties);
        }

        public override void ItemUncheckingOut(SPItemEventProperties properties)
        {
            if (properties.Web.Features.Any(x => x.DefinitionId.ToString() == "0405ef4b-55a2-4c76-aea6-a76c6f8d2fa3")) { } else
            base.ItemUncheckingOut(properties);
        }

        public override void ItemAdded(SPItemEventProperties properties)
        {
            if (properties.Web.Features.Any(x => x.DefinitionId.ToString() == "0405ef4b-55a2-4c76-aea6-a76c6f8d2fa3")) { } else
            base.ItemAdded(properties);
        }

        public override void ItemUpdated(SPItemEventProperties properties)
        {
            if (properties.Web.Features.Any(x => x.DefinitionId.ToString() == "0405ef4b-55a2-4c76-aea6-a76c6f8d2fa3")) { } else
            base.ItemUpdated(properties);
        }

        public override void ItemDeleted(SPItemEventProperties properties)
        {
            if (properties.Web.Features.Any(x => x.DefinitionId.ToString() == "0405ef4b-55a2-4c76-aea6-a76c6f8d2fa3")) { } else
            base.ItemDeleted(properties);
        }
    }
}
