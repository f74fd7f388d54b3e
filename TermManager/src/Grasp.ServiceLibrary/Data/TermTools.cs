using System;
using System.Linq;
using Microsoft.SharePoint.Taxonomy;

namespace Grasp.ServiceLibrary.Data
{
    /// <summary>
    /// Relations the term store itself does not hold: additional parents and children (a term has
    /// one native parent) and related terms, kept in term custom properties whose keys start with
    /// "parent", "children" and "related" and whose values are the other term's GUID. Links are
    /// written on both terms. Also the term's tagging rule.
    /// </summary>
    public static class TermTools
    {
        private const string PARENT_PREFIX = "parent";
        private const string CHILDREN_PREFIX = "children";
        private const string RELATED_PREFIX = "related";
        private const string TAGGING_RULE = "taggingrule";

        public static bool hasAdditionalParents(Term term) { return getParentGUIDs(term).Length > 0; }
        public static bool hasAdditionalChilds(Term term) { return getChildGUIDs(term).Length > 0; }
        public static bool hasRelatedTerms(Term term) { return getRelatedGUIDs(term).Length > 0; }

        public static string[] getParentGUIDs(Term term) { return get(term, PARENT_PREFIX); }
        public static string[] getChildGUIDs(Term term) { return get(term, CHILDREN_PREFIX); }
        public static string[] getRelatedGUIDs(Term term) { return get(term, RELATED_PREFIX); }

        public static void addParentGUID(Term term, string parentGuid)
        {
            link(term, PARENT_PREFIX, parentGuid, CHILDREN_PREFIX);
        }

        public static void addChildGUID(Term term, string childGuid)
        {
            link(term, CHILDREN_PREFIX, childGuid, PARENT_PREFIX);
        }

        public static void addRelatedGUID(Term term, string relatedGuid)
        {
            link(term, RELATED_PREFIX, relatedGuid, RELATED_PREFIX);
        }

        /// <summary>
        /// Removes a parent. When it is the native parent, the term moves under its first
        /// additional parent (which then stops being additional), else to the top of its term set.
        /// </summary>
        public static void removeParentGUID(Term term, string parentGuid)
        {
            unlink(term, PARENT_PREFIX, parentGuid, CHILDREN_PREFIX);
            if (term.Parent == null || term.Parent.Id != new Guid(parentGuid))
                return;
            Term next = getParentGUIDs(term).Select(x => find(term, x)).FirstOrDefault(x => x != null);
            if (next != null)
            {
                unlink(term, PARENT_PREFIX, next.Id.ToString(), CHILDREN_PREFIX);
                term.Move(next);
            }
            else
            {
                term.Move(term.TermSet);
            }
        }

        /// <summary>Removes a child, native or additional, as removing its parent would.</summary>
        public static void removeChildGUID(Term term, string childGuid)
        {
            Term child = find(term, childGuid);
            if (child != null)
                removeParentGUID(child, term.Id.ToString());
            else
                unlink(term, CHILDREN_PREFIX, childGuid, PARENT_PREFIX);
        }

        public static void removeRelatedGUID(Term term, string relatedGuid)
        {
            unlink(term, RELATED_PREFIX, relatedGuid, RELATED_PREFIX);
        }

        public static string getTaggingRule(Term term)
        {
            string rule;
            return term.CustomProperties.TryGetValue(TAGGING_RULE, out rule) ? rule : "";
        }

        public static void setTaggingRule(Term term, string taggingRule)
        {
            term.SetCustomProperty(TAGGING_RULE, taggingRule);
        }

        private static string[] get(Term term, string prefix)
        {
            return term.CustomProperties.Where(x => x.Key.StartsWith(prefix)).Select(x => x.Value).ToArray();
        }

        private static Term find(Term term, string guid)
        {
            Guid id;
            return Guid.TryParse(guid, out id) ? term.TermStore.GetTerm(id) : null;
        }

        private static void link(Term term, string prefix, string otherGuid, string otherPrefix)
        {
            string guid = new Guid(otherGuid).ToString();
            if (!get(term, prefix).Contains(guid))
                term.SetCustomProperty(prefix + "_" + guid, guid);
            Term other = find(term, guid);
            if (other != null && !get(other, otherPrefix).Contains(term.Id.ToString()))
                other.SetCustomProperty(otherPrefix + "_" + term.Id, term.Id.ToString());
        }

        private static void unlink(Term term, string prefix, string otherGuid, string otherPrefix)
        {
            string guid = new Guid(otherGuid).ToString();
            term.DeleteCustomProperty(prefix + "_" + guid);
            Term other = find(term, guid);
            if (other != null)
                other.DeleteCustomProperty(otherPrefix + "_" + term.Id);
        }
    }
}
