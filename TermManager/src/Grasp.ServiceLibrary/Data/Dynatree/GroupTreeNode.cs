/*
 * Tree node for a taxonomy group, whose GUID string is the id the base class compares for
 * equality.
 */
using System;

namespace Grasp.ServiceLibrary.Data.Dynatree
{
    public class GroupTreeNode : TreeNode
    {
        public string groupGuid;

        public GroupTreeNode(Guid groupId)
        {
            groupGuid = groupId.ToString();
        }

        protected override string id { get { return groupGuid; } }
    }
}
