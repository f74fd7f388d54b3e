using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Taxonomy;

namespace Grasp.ServiceLibrary.Data
{
    /// <summary>Term searches over a store, a term set or a term's subtree, additional children included.</summary>
    public static class GraspTermStore
    {
        public static List<Term> GetTerms(TermStore termStore, string substring, int lcid, bool defaultLabelOnly, int resultCollectionSize)
        {
            return find(termStore.Groups.SelectMany(x => x.TermSets).SelectMany(x => x.GetAllTerms()), substring, lcid, defaultLabelOnly, resultCollectionSize);
        }

        public static List<Term> GetTerms(TermSet termSet, string substring, int lcid, bool defaultLabelOnly, int resultCollectionSize)
        {
            return find(termSet.GetAllTerms(), substring, lcid, defaultLabelOnly, resultCollectionSize);
        }

        /// <summary>The term and the terms below it, through native and additional children.</summary>
        public static List<Term> GetTerms(Term term, string substring, int lcid, bool defaultLabelOnly, int resultCollectionSize)
        {
            List<Term> subtree = new List<Term> { term };
            for (int i = 0; i < subtree.Count; i++)
            {
                IEnumerable<Term> additional = TermTools.getChildGUIDs(subtree[i]).Select(x => TreeNodeTools.getTerm(term.TermStore, x));
                subtree.AddRange(subtree[i].Terms.Concat(additional).Where(x => x != null && !subtree.Contains(x)).Distinct());
            }
            return find(subtree, substring, lcid, defaultLabelOnly, resultCollectionSize);
        }

        /// <summary>Terms with a label in the language that holds the substring, ignoring case.</summary>
        private static List<Term> find(IEnumerable<Term> terms, string substring, int lcid, bool defaultLabelOnly, int resultCollectionSize)
        {
            return terms.Where(t => t.Labels.Any(l => l.Language == lcid && (l.IsDefaultForLanguage || !defaultLabelOnly)
                    && l.Value.IndexOf(substring ?? "", StringComparison.OrdinalIgnoreCase) >= 0))
                .Take(resultCollectionSize).ToList();
        }

        /// <summary>
        /// The ids of the top terms of every subtree the term stands in: the terms without a native
        /// or additional parent reached by climbing all its parents. visited sees each term passed.
        /// </summary>
        public static List<Guid> getMultiSubtrees(Term term, Action<Term> visited)
        {
            List<Guid> roots = new List<Guid>();
            List<Term> path = new List<Term> { term };
            for (int i = 0; i < path.Count; i++)
            {
                visited(path[i]);
                List<Term> parents = new[] { path[i].Parent }.Concat(TermTools.getParentGUIDs(path[i]).Select(x => TreeNodeTools.getTerm(term.TermStore, x)))
                    .Where(x => x != null).ToList();
                if (parents.Count == 0 && !roots.Contains(path[i].Id))
                    roots.Add(path[i].Id);
                path.AddRange(parents.Where(x => !path.Contains(x)));
            }
            return roots;
        }

        /// <summary>getMultiSubtrees for each term; done gets the term and its subtrees' top terms.</summary>
        public static void getMultiSubtrees(List<Term> terms, Action<Term> visited, Action<Term, List<Guid>> done)
        {
            foreach (Term term in terms)
                done(term, getMultiSubtrees(term, visited));
        }
    }
}
