/*
 * Tree node for a term set, whose GUID string is the id the base class compares for equality.
 */
using System;

namespace Grasp.ServiceLibrary.Data.Dynatree
{
    public class TermSetTreeNode : TreeNode
    {
        public string termSetGuid;

        public TermSetTreeNode(Guid termSetId)
        {
            termSetGuid = termSetId.ToString();
        }

        protected override string id { get { return termSetGuid; } }
    }
}
