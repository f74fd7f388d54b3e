/*
 * Tree node for a term store, keyed by its GUID string and created as a folder node so it can hold
 * children.
 */
using System;

namespace Grasp.ServiceLibrary.Data.Dynatree
{
    public class TermstoreTreeNode : TreeNode
    {
        public string termStoreGuid;

        public TermstoreTreeNode(Guid termStoreId)
        {
            termStoreGuid = termStoreId.ToString();
            isFolder = true;
        }

        protected override string id { get { return termStoreGuid; } }
    }
}
