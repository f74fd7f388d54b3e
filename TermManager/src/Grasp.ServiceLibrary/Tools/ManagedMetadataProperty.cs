using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;

namespace Grasp.ServiceLibrary.Tools
{
    /// <summary>A managed metadata field of a site, and the list that holds it (null for a site column).</summary>
    public class ManagedMetadataProperty
    {
        public TaxonomyField Field { get; private set; }
        public SPList List { get; private set; }

        public ManagedMetadataProperty(TaxonomyField field, SPList list)
        {
            Field = field;
            List = list;
        }
    }
}
