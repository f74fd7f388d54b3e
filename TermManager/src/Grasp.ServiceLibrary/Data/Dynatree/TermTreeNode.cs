using System;

namespace Grasp.ServiceLibrary.Data.Dynatree
{
    /// <summary>A term; with a parent id, the node of the term under that parent.</summary>
    public class TermTreeNode : TreeNode
    {
        public string termGuid;
        public string parentGuid;
        public string uri;

        public TermTreeNode(Guid termId) : this(termId, Guid.Empty)
        {
        }

        public TermTreeNode(Guid termId, Guid parentId)
        {
            termGuid = termId.ToString();
            parentGuid = parentId.ToString();
        }

        protected override string id { get { return termGuid; } }
    }
}
