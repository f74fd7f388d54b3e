using System;
using System.Collections.Generic;
using System.Linq;
using Grasp.ServiceLibrary.Data.Dynatree;
using Microsoft.SharePoint.Taxonomy;

namespace Grasp.ServiceLibrary.Data
{
    public static class TreeNodeTools
    {
        /// <summary>The term of the store with this id, or null.</summary>
        public static Term getTerm(TermStore termStore, string termId)
        {
            Guid id;
            return Guid.TryParse(termId, out id) ? termStore.GetTerm(id) : null;
        }

        /// <summary>
        /// Builds the path from a term's node up to the top of the tree: its parent terms (with
        /// useAdditionalParents also the additional ones), then its term set (showTermSet) and group
        /// (showGroup). Nodes already in nodedict (keyed by id) are reused, so the paths of several
        /// terms make one tree. Returns the top nodes this call made. Terms in activate get their
        /// node activated; with expandPath the path's nodes are expanded, with expandRootTerms a
        /// root term's node.
        /// </summary>
        public static List<TreeNode> createParentsUpToRoot(TermStore termStore, Term term, TreeNode node, List<Term> activate,
            Dictionary<string, TreeNode> nodedict, bool showTermSet, bool showGroup, bool expandRootTerms, bool expandPath, bool useAdditionalParents)
        {
            List<TreeNode> tops = new List<TreeNode>();
            nodedict[term.Id.ToString()] = node;
            climb(termStore, term, node, activate, nodedict, showTermSet, showGroup, expandRootTerms, expandPath, useAdditionalParents, tops);
            return tops;
        }

        private static void climb(TermStore termStore, Term term, TreeNode node, List<Term> activate, Dictionary<string, TreeNode> nodedict,
            bool showTermSet, bool showGroup, bool expandRootTerms, bool expandPath, bool useAdditionalParents, List<TreeNode> tops)
        {
            if (activate != null && activate.Contains(term))
                node.activate = true;
            List<Term> parents = new List<Term> { term.Parent };
            if (useAdditionalParents)
                parents.AddRange(TermTools.getParentGUIDs(term).Select(x => getTerm(termStore, x)));
            parents = parents.Where(x => x != null).Distinct().ToList();

            if (parents.Count == 0)
            {
                if (!showTermSet)
                {
                    node.expand |= expandRootTerms;
                    tops.Add(node);
                    return;
                }
                TreeNode set = add(nodedict, term.TermSet.Id, () => new TermSetTreeNode(term.TermSet.Id), term.TermSet.Name, node);
                set.isFolder = set.expand = true;
                if (!showGroup)
                {
                    tops.Add(set);
                    return;
                }
                TreeNode group = add(nodedict, term.TermSet.Group.Id, () => new GroupTreeNode(term.TermSet.Group.Id), term.TermSet.Group.Name, set);
                group.isFolder = group.expand = true;
                tops.Add(group);
                return;
            }

            foreach (Term parent in parents)
            {
                bool known = nodedict.ContainsKey(parent.Id.ToString());
                TreeNode parentNode = add(nodedict, parent.Id, () => new TermTreeNode(parent.Id, parent.Parent != null ? parent.Parent.Id : Guid.Empty)
                {
                    uri = parent.CustomProperties.ContainsKey("uri") ? parent.CustomProperties["uri"] : null
                }, parent.Name, node);
                parentNode.expand |= expandPath;
                if (!known)
                    climb(termStore, parent, parentNode, activate, nodedict, showTermSet, showGroup, expandRootTerms, expandPath, useAdditionalParents, tops);
            }
        }

        /// <summary>The node of an item (made when missing), with child among its children.</summary>
        private static TreeNode add(Dictionary<string, TreeNode> nodedict, Guid id, Func<TreeNode> make, string title, TreeNode child)
        {
            TreeNode node;
            if (!nodedict.TryGetValue(id.ToString(), out node))
            {
                node = make();
                node.title = node.key = title;
                nodedict[id.ToString()] = node;
            }
            if (!node.children.Contains(child))
                node.addChild(child);
            return node;
        }
    }
}
