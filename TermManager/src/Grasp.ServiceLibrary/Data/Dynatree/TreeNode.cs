using System;
using System.Linq;
using Newtonsoft.Json;

namespace Grasp.ServiceLibrary.Data.Dynatree
{
    /// <summary>
    /// A node of the client's tree (jquery.dynatree's node data: title, key, isFolder, isLazy,
    /// expand, activate, children). Two nodes are equal when they stand for the same taxonomy item.
    /// </summary>
    public abstract class TreeNode
    {
        public string title;
        public string key;
        public bool isFolder;
        public bool isLazy;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool expand;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool activate;
        public TreeNode[] children = new TreeNode[0];

        /// <summary>The id of the taxonomy item the node stands for.</summary>
        protected abstract string id { get; }

        public void addChild(TreeNode child)
        {
            children = children.Concat(new[] { child }).ToArray();
        }

        public TreeNode getFirstChild()
        {
            return children.FirstOrDefault();
        }

        public override bool Equals(object obj)
        {
            return obj != null && obj.GetType() == GetType() && ((TreeNode)obj).id == id;
        }

        public override int GetHashCode()
        {
            return id.GetHashCode();
        }
    }
}
