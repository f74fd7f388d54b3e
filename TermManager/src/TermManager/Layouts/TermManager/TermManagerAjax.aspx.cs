using System;
using System.Linq;
using System.Collections.Generic;
using System.Web.Script.Services;
using System.Web;
using System.Web.Services;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint;

using Microsoft.Office.Server.Search.Administration;

using Grasp.ServiceLibrary.Data.Dynatree;
using Grasp.ServiceLibrary.Tools;
using Microsoft.SharePoint.Utilities;
using Grasp.ServiceLibrary.Data;
using Newtonsoft.Json;
using System.IO;

namespace TermManager.Layouts.TermManager
{
    [ScriptService]
    public partial class TermManagerAjax : LayoutsPageBase


    {
        /// <summary>
        /// Has no page-load work: the page only hosts the static web methods, which run without
        /// using the page instance.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {

        }


        /// <summary>
        /// Searches for terms whose labels match substring and returns them as one tree under a
        /// term store node, built upward from each match to its root without group nodes. Scope is
        /// chosen in this order: if a term is given, the whole term store is searched and the term
        /// is only passed on as the selected item; else if a term set is given, only that set is
        /// searched; else the whole store is searched. GraspTermStore.GetTerms is called with a
        /// limit of 1000 in every branch.
        /// </summary>
        [WebMethod]
        public static string searchTermTreeWithoutGroup(string termStoreId, string termSetId, string termId, string substring)
        {
            try
            {
               

                // determine target termstore
                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
                // The Ids are compared as Guid.ToString() strings, which is the lowercase
                // hyphenated form, so a store id sent in upper case does not match and the first
                // store is used instead.
                TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termStoreId));
                if (termStore == null)
                {
                    // Throws when no term store is attached to the site; the catch below turns
                    // that into the error JSON.
                    termStore = session.TermStores[0];
                }


                // get all terms
                List<Term> terms = new List<Term>();
                // Holds the one term the caller asked for; it stays empty when no term id is
                // given.
                List<Term> selected = new List<Term>();
                
                // The empty GUID string marks "no term given"; this comparison is exact and
                // case-sensitive, like all the Guid.Empty checks in this class.
                if (termId != System.Guid.Empty.ToString())
                {
                    // Both ids must parse as GUIDs; a malformed termSetId raises FormatException
                    // here, which ends in the error JSON.
                    Term term = termStore.GetTerm(new Guid(termSetId), new Guid(termId));
                    selected.Add(term);
                    terms = GraspTermStore.GetTerms(termStore, substring, termStore.DefaultLanguage, false, 1000);
                }
                else if (termSetId != System.Guid.Empty.ToString())
                {
                    TermSet termset = termStore.GetTermSet(new Guid(termSetId));
                    terms = GraspTermStore.GetTerms(termset, substring, termStore.DefaultLanguage, false, 1000);
                }
                else
                {
                    terms = GraspTermStore.GetTerms(termStore, substring, termStore.DefaultLanguage, false, 1000);
                }

                // nodedict maps term id strings to nodes already built, so an ancestor reached
                // from two matches is created once and both matches hang under the same node;
                // buildtree collects the distinct root nodes that createParentsUpToRoot returns.
                Dictionary<string, TreeNode> nodedict = new Dictionary<string, TreeNode>();
                List<TreeNode> buildtree = new List<TreeNode>();

                // The store node is the top of the returned JSON; its children are set from
                // buildtree once all matches are processed.
                TermstoreTreeNode tree = new TermstoreTreeNode(termStore.Id);

                // create tree structure for each term
                foreach (Term term in terms)
                {
                    // A match that was already built as the ancestor of an earlier match is
                    // skipped, so it is not placed in the tree twice.
                    if (!nodedict.ContainsKey(term.Id.ToString()))
                    {
                        var node = new TermTreeNode(term.Id);
                        node.title = term.Name;
                        node.key = term.Name;
                        node.isFolder = false;
                        // A node is lazy when the term has native child terms or extra children
                        // recorded through TermTools, so the client shows an expander and loads
                        // those children on demand.
                        node.isLazy = term.TermsCount > 0 || TermTools.hasAdditionalChilds(term);

                        // Copies the term's "uri" custom property when present; a missing key
                        // gives null, which is serialized as a null uri.
                        node.uri = term.CustomProperties.ContainsKey("uri") ? term.CustomProperties["uri"] : null;
                        // The selected list is passed whenever termId is not the empty string, and
                        // the first flag is true only when no term was given (termId is the empty
                        // GUID). Roots already in buildtree are skipped so each appears once under
                        // the store node.
                        foreach (var x in TreeNodeTools.createParentsUpToRoot(termStore, term, node, termId != "" ? selected : null, nodedict, 
                            termId == System.Guid.Empty.ToString(), false, false, false, true))
                        {
                            if (!buildtree.Contains(x))
                            {
                                buildtree.Add(x);
                            }
                        }
                    }
                }
                tree.children = buildtree.ToArray();

                // The whole tree, including nested children arrays, is serialized in one call.
                return JsonConvert.SerializeObject(tree);
            }
            catch (Exception e)
            {
                 // Builds the error text from the "grasp_ajax_error" entry of the TermManager
                 // resources in the current web's language; only the exception message is logged,
                 // and the caller receives the localized text, not the exception.
                 string message = SPUtility.GetLocalizedString("$Resources:grasp_ajax_error", "TermManager", SPContext.Current.Web.Language);
                 Logger.error("TermManagerAjax [searchTermTreeWithoutGroup] Message: " + e.Message);
                return JsonConvert.SerializeObject(new { status = "error", message = message });
            }
        }

        /// <summary>
        /// Returns the first level of a tree without groups: for a given term, a store node whose
        /// direct children are that term's native child terms (one level only); otherwise a store
        /// node holding the single term set node. Deeper levels come from later child requests.
        /// </summary>
        [WebMethod]
        public static string getTermTreeRootWithoutGroup(string termStoreId, string termSetId, string termId)
        {
            try
            {
                // determine target termstore
                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
                TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termStoreId));
                if (termStore == null)
                {
                    termStore = session.TermStores[0];
                }

                if (termId != System.Guid.Empty.ToString())
                {
                    var term = termStore.GetTerm(new Guid(termSetId), new Guid(termId));
                    // Returns an object with an "error" key rather than the "status" shape of the
                    // catch block, so the client must handle both forms.
                    if (term == null) return JsonConvert.SerializeObject(new { error = "TERM_NOT_EXISTS"});

                    var out_term = new TermstoreTreeNode(termStore.Id);

                    // Only native children (term.Terms) are listed here; extra children kept
                    // through TermTools only show up in isLazy below.
                    foreach (Term child in term.Terms)
                    {
                        var term_node = new TermTreeNode(child.Id);
                        term_node.title = child.Name;
                        term_node.key = child.Name;
                        term_node.isFolder = false;
                        term_node.isLazy = child.TermsCount > 0 || TermTools.hasAdditionalChilds(child);

                        term_node.uri = child.CustomProperties.ContainsKey("uri") ? child.CustomProperties["uri"] : null;

                        out_term.addChild(term_node);
                    }

                    return JsonConvert.SerializeObject(out_term);
                }
                else
                {
                    // With no term given, termSetId must name an existing set; a null result
                    // produces TERMSET_NOT_EXISTS.
                    var termset = termStore.GetTermSet(new Guid(termSetId));
                    if (termset == null) return JsonConvert.SerializeObject(new {error = "TERMSET_NOT_EXISTS"});

                    var out_termset = new TermstoreTreeNode(termStore.Id);
                    var out_set = new TermSetTreeNode(termset.Id);
                    out_set.title = termset.Name;
                    out_set.key = termset.Name;
                    // isFolder and isLazy both depend on whether the set has top-level terms; an
                    // empty set is shown as a leaf with nothing to load.
                    out_set.isFolder = termset.Terms.Count > 0;
                    out_set.isLazy = termset.Terms.Count > 0;

                    out_termset.addChild(out_set);

                    return JsonConvert.SerializeObject(out_termset);
                }
            }
            catch (Exception e)
            {
                 string message = SPUtility.GetLocalizedString("$Resources:grasp_ajax_error", "TermManager", SPContext.Current.Web.Language);
                Logger.error("TermManagerAjax [getTermTreeRootWithoutGroup] Message: " + e.Message);
                return JsonConvert.SerializeObject(new { status = "error", message = message });
            }
        }

        /// <summary>
        /// Builds store → group → term set nodes, keeping only the group and set asked for when
        /// their ids are not the empty GUID, then reshapes the result in one of three modes: term
        /// text given, term set given, or group given. With neither filter nor term text, every
        /// group and every set of the store is returned.
        /// </summary>
        [WebMethod]
        public static string getTermTreeRoot(string termStoreId, string groupId, string termSetId, string term)
        {
            try
            {
                // determine target termstore
                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
                TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termStoreId));
                if (termStore == null)
                {
                    termStore = session.TermStores[0];
                }

                // termstore is the working tree; the branches below may replace it or its children
                // before serialization.
                TermstoreTreeNode termstore = new TermstoreTreeNode(termStore.Id);

                // create group sub nodes
                foreach (Group group in termStore.Groups)
                {
                    // The empty branch falls through to build the node, so the empty GUID keeps
                    // every group; any other id keeps only the group whose id string matches
                    // exactly.
                    if (groupId.Equals(Guid.Empty.ToString())) { // all groups must be shown
                    }
                    else if (groupId != group.Id.ToString()) { // only selected group must be shown
                        continue;
                    }
                    var group_node = new GroupTreeNode(group.Id);
                    group_node.title = group.Name;
                    group_node.key = group.Name;
                    // Groups are not lazy because their term set nodes are added right away in the
                    // loop below.
                    group_node.isLazy = false;
                    group_node.isFolder = true;
                    termstore.addChild(group_node);


                    // create term set sub nodes
                    foreach (TermSet termset in group.TermSets)
                    {
                        // Same filter as for groups: the empty GUID keeps every set of the group,
                        // any other id only the matching set.
                        if (termSetId.Equals(Guid.Empty.ToString())) { // all term sets must be shown
                        }
                        else if (termSetId != termset.Id.ToString()) { // only selected term set must be shown
                            continue;
                        }
                        var termset_node = new TermSetTreeNode(termset.Id);
                        termset_node.title = termset.Name;
                        termset_node.key = termset.Name;
                        // Term sets stay lazy; their terms are loaded later unless the term-set
                        // branch below fills them in.
                        termset_node.isFolder = termset.Terms.Count > 0;
                        termset_node.isLazy = termset.Terms.Count > 0;

                        group_node.addChild(termset_node);
                    }

                }

                // create term sub nodes
                if (term != "")
                {
                    // With term text given, each listed term set is searched by label and all
                    // matches are flattened directly under a new store node, dropping group and
                    // set levels. For example, two shown sets matching three and two terms give a
                    // store node with five term children.
                    TermstoreTreeNode resulttree = new TermstoreTreeNode(termStore.Id);

                    foreach (TreeNode groupNode in termstore.children)
                    {
                        foreach (TreeNode childNode in groupNode.children)
                        {
                            // The cast holds because the loop above only adds TermSetTreeNode
                            // children to group nodes; the set's id is taken back from
                            // termSetGuid.
                            var child = (TermSetTreeNode)childNode;
                            var set = termStore.GetTermSet(new Guid(child.termSetGuid));
                            TermCollection terms = set.GetTerms(term, termStore.DefaultLanguage, false);
                            foreach (Term term_item in terms)
                            {
                                var term_node = new TermTreeNode(term_item.Id);
                                term_node.title = term_item.Name;
                                term_node.key = term_item.Name;
                                term_node.isFolder = false;
                                term_node.isLazy = term_item.TermsCount > 0 || TermTools.hasAdditionalChilds(term_item);

                                term_node.uri = term_item.CustomProperties.ContainsKey("uri") ? term_item.CustomProperties["uri"] : null;

                                resulttree.addChild(term_node);
                            }
                        }

                    }
                    // The flattened result replaces the group tree entirely.
                    termstore = resulttree;

                }
                else if (termSetId != Guid.Empty.ToString())
                {
                    // Takes the first group that kept any set and its first set node; because of
                    // the termSetId filter above, that is the requested set. If no group holds it,
                    // First throws InvalidOperationException and the error JSON is returned.
                    var child = (TermSetTreeNode)termstore.children.First(x => x.children.Length > 0).getFirstChild();

                    var set = termStore.GetTermSet(new Guid(termSetId));
                    // Only the set's top-level terms are added; deeper terms stay behind the lazy
                    // flags.
                    TermCollection terms = set.Terms;
                    foreach (Term term_item in terms)
                    {
                        var term_node = new TermTreeNode(term_item.Id);
                        term_node.title = term_item.Name;
                        term_node.key = term_item.Name;
                        term_node.isFolder = false;
                        term_node.isLazy = term_item.TermsCount > 0 || TermTools.hasAdditionalChilds(term_item);

                        term_node.uri = term_item.CustomProperties.ContainsKey("uri") ? term_item.CustomProperties["uri"] : null;

                        child.addChild(term_node);
                    }

                    // The set node becomes the only child of the store node, so the group level is
                    // left out of the result.
                    termstore.children = new TreeNode[] { child };
                }
                else if(groupId != Guid.Empty.ToString())  {
                    // With a group filter only the matching group was added, so the first child is
                    // that group; the store node keeps just that node.
                    var child = (GroupTreeNode)termstore.getFirstChild();

                    termstore.children = new TreeNode[] { child };
                }

                return JsonConvert.SerializeObject(termstore); 
            }
            catch (Exception e)
            {
                 string message = SPUtility.GetLocalizedString("$Resources:grasp_ajax_error", "TermManager", SPContext.Current.Web.Language);
                Logger.error("TermManagerAjax [getTermTreeRoot] Message: " + e.Message);
                return JsonConvert.SerializeObject(new { status = "error", message = message });
            }
        }

        /// <summary>
        /// Returns all children of a term or term set: a limit of -1 with offset 0 means no paging.
        /// </summary>
        [WebMethod]
        public static string getTermTreeChildren(string termStoreId, string termSetId, string termId)
        {
            try
            {
                return getTermTreeChildrenPartition(termStoreId, termSetId, termId, -1, 0);
            }
            catch (Exception e)
            {
                 string message = SPUtility.GetLocalizedString("$Resources:grasp_ajax_error", "TermManager", SPContext.Current.Web.Language);
                Logger.error("TermManagerAjax [getTermTreeChildren] Message: " + e.Message);
                return JsonConvert.SerializeObject(new { status = "error", message = message });
            }

        }

        /// <summary>
        /// Returns a TermTreeNode for the given term or term set whose children are one page of its
        /// native child terms, followed, for a term, by the extra children recorded through
        /// TermTools.getChildGUIDs. The extra children do not depend on limit and offset, so they
        /// are added to every page that is requested.
        /// </summary>
        [WebMethod]
        public static string getTermTreeChildrenPartition(string termStoreId, string termSetId, string termId, int limit, int offset)
        {
            try
            {
                 // determine target termstore
                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
                TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termStoreId));
                if (termStore == null)
                {
                    termStore = session.TermStores[0];
                }


                // Created but not used in the result; the returned object is parentnode below.
                TermstoreTreeNode termNode = new TermstoreTreeNode(termStore.Id);

                // get current term or term set
                TermSetItem termOrSet;
                // The empty set id means termId names a term, which is looked up across the store;
                // otherwise the term set itself is the parent and its top-level terms are paged.
                if (termSetId.Equals(System.Guid.Empty.ToString()))
                {
                    termOrSet = TreeNodeTools.getTerm(termStore, termId);
                }
                else
                {
                    termOrSet = termStore.GetTermSet(new Guid(termSetId));
                }

                // for each child create tree
                TermTreeNode parentnode = new TermTreeNode(termOrSet.Id);

                int end, index;
                // limit -1 means "to the end". For example, with 25 children, limit 10 and offset
                // 20, end = min(25, 30) = 25 and indexes 20 to 24 give five nodes; an offset at or
                // past the count skips the loop and returns no native children.
                end = (limit == -1 ? termOrSet.Terms.Count : Math.Min(termOrSet.Terms.Count, offset + limit));
                index = offset;
                for (; 
                    index < end; 
                    index++)
                {
                    var child = termOrSet.Terms[index];
                    var node = new TermTreeNode(child.Id);
                    node.title = child.Name;
                    node.key = child.Name;
                    node.isFolder = false;
                    node.isLazy = child.TermsCount > 0 || TermTools.hasAdditionalChilds(child);
                    node.uri = child.CustomProperties.ContainsKey("uri") ? child.CustomProperties["uri"] : null;

                    parentnode.addChild(node);
                }

                // resolve related terms and create tree
                if (!termId.Equals(System.Guid.Empty.ToString()))
                {
                    Term term = (Term)termOrSet;
                    string[] relates = TermTools.getChildGUIDs(term);
                    foreach (String rel in relates)
                    {
                        // Ids that do not resolve in this store return null and are skipped, so
                        // stale or cross-store links are dropped silently.
                        Term child = TreeNodeTools.getTerm(termStore, rel);
                        if (child == null) {
                            continue;
                         }
                        var node = new TermTreeNode(child.Id);
                        node.title = child.Name;
                        node.key = child.Name;
                        node.isFolder = false;
                        node.isLazy = child.TermsCount > 0 || TermTools.hasAdditionalChilds(child);
                        node.uri = child.CustomProperties.ContainsKey("uri") ? child.CustomProperties["uri"] : null;

                        // Adds the extra child only when the children array does not already
                        // contain an equal node, so an extra child that is also a native child is
                        // not duplicated.
                        if(!parentnode.children.Contains(node))
                            parentnode.addChild(node);
                    }
                }
                return JsonConvert.SerializeObject(parentnode); 
            }
            catch (Exception e)
            {
                 string message = SPUtility.GetLocalizedString("$Resources:grasp_ajax_error", "TermManager", SPContext.Current.Web.Language);
                Logger.error("TermManagerAjax [getTermTreeChildrenPartition] Message: " + e.Message);
                return JsonConvert.SerializeObject(new { status = "error", message = message });
            }

        }

        /// <summary>
        /// Searches terms by substring inside a scope chosen from groupId, termSetId and term, then
        /// builds the ancestor tree of each match under one store node. With a group and set given,
        /// term selects the subtrees of that term; without a known group, the set, the set of the
        /// given term, or the whole store is searched.
        /// </summary>
        [WebMethod]
        public static string searchTermTree(string termStoreId, string groupId, string termSetId, string term, string substring)
        {
            try
            {
                // determine termstore and group
                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
                TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termStoreId));
                if (termStore == null)
                {
                    termStore = session.TermStores[0];
                }

                // A group id that matches no group, including the empty GUID, gives null and sends
                // the search to the store-wide branches below.
                Group group = termStore.Groups.FirstOrDefault(x => x.Id.ToString().Equals(groupId));
                
                    
                // get all terms
                List<Term> terms = new List<Term>();
                // roots collects the subtree roots of the given term; they are passed on to
                // createParentsUpToRoot only when term text was given.
                List<Term> roots = new List<Term>();


                if (group != null)
                {
                    TermSet termSet = group.TermSets.FirstOrDefault(x => x.Id.ToString().Equals(termSetId));
                    if (termSet != null)
                    {
                        // Without a term, the whole selected set is searched with a limit of 1000.
                        if (term == "")
                        {
                            List<Term> termsInSet = GraspTermStore.GetTerms(termSet, substring, termStore.DefaultLanguage, false, 1000);
                            terms.AddRange(termsInSet);
                        }
                        else
                        {
                            Term current;
                            // term may be a GUID or a label: new Guid throws FormatException for
                            // label text, and the catch falls back to the first term of the set
                            // with that label, or null when none exists.
                            try
                            {
                                current = termSet.GetTerm(new Guid(term));
                            }
                            catch (Exception)
                            {
                                current = termSet.GetTerms(term, false).FirstOrDefault();
                            }
                            if (current != null)
                            {
                                // getMultipleRootTerms returns the subtree root terms of the
                                // current term; each root is kept for tree building and searched
                                // under itself with a limit of 20 per root.
                                var nodes = getMultipleRootTerms(termStore, current);

                                foreach (var node in nodes)
                                {
                                    roots.Add(node);
                                    terms.AddRange(GraspTermStore.GetTerms(node, substring, termStore.DefaultLanguage, true, 20));
                                }
                            }
                        }

                    }
                    else // fetch from all termsets
                    {
                        // Group found but no matching set: every set of the group is searched,
                        // each up to 1000 terms, so the total can exceed 1000.
                        foreach (TermSet set in group.TermSets)
                        {
                            List<Term> termsInSet = GraspTermStore.GetTerms(set, substring, termStore.DefaultLanguage, false, 1000);
                            terms.AddRange(termsInSet);
                        }
                    }

                }
                else // fetch from all groups and termsets
                {
                    // Without a known group, a given set id is looked up store-wide, whatever
                    // group it belongs to.
                    if (termSetId != System.Guid.Empty.ToString())
                    {
                        TermSet termSet = termStore.GetTermSet(new Guid(termSetId));
                        List<Term> termsInSet = GraspTermStore.GetTerms(termSet, substring, termStore.DefaultLanguage, false, 1000);
                        terms.AddRange(termsInSet);
                    }
                    else if (term != "")
                    {
                        // The whole term set that contains the given term is searched, not only
                        // its subtree; a term that is not found leaves current null and the
                        // following line throws, which yields the error JSON.
                        Term current = TreeNodeTools.getTerm(termStore, term);
                        List<Term> termsInSet = GraspTermStore.GetTerms(current.TermSet, substring, termStore.DefaultLanguage, false, 1000);
                        terms.AddRange(termsInSet);
                    }
                    else
                    {
                        List<Term> termsInSet = GraspTermStore.GetTerms(termStore, substring, termStore.DefaultLanguage, false, 1000);
                        terms.AddRange(termsInSet);
                    }
                }

                // Same shared-dictionary tree building as in searchTermTreeWithoutGroup: ancestors
                // are created once and each root is collected once.
                Dictionary<string, TreeNode> nodedict = new Dictionary<string, TreeNode>();
                List<TreeNode> buildtree = new List<TreeNode>();

                TermstoreTreeNode tree = new TermstoreTreeNode(termStore.Id);

                // create tree structure for each term
                foreach (Term match in terms)
                {
                    if (!nodedict.ContainsKey(match.Id.ToString()))
                    {
                        var node = new TermTreeNode(match.Id);
                        node.title = match.Name;
                        node.key = match.Name;
                        node.isFolder = false;
                        node.isLazy = match.TermsCount > 0 || TermTools.hasAdditionalChilds(match);

                        node.uri = match.CustomProperties.ContainsKey("uri") ? match.CustomProperties["uri"] : null;
                        // The two flags are true when no term set and no group were given,
                        // respectively; roots go in only when term text was given.
                        foreach (var x in TreeNodeTools.createParentsUpToRoot(termStore, match, node, term != "" ? roots : null, nodedict, termSetId == System.Guid.Empty.ToString(), groupId == System.Guid.Empty.ToString(), false, false, true))
                        {
                            if (!buildtree.Contains(x))
                            {
                                buildtree.Add(x);
                            }
                        }
                    }
                }
                tree.children = buildtree.ToArray();

                return JsonConvert.SerializeObject(tree);
            }
            catch (Exception e)
            {
                 string message = SPUtility.GetLocalizedString("$Resources:grasp_ajax_error", "TermManager", SPContext.Current.Web.Language);
                Logger.error("TermManagerAjax [searchTermTree] Message: " + e.Message);
                return JsonConvert.SerializeObject(new { status = "error", message = message });
            }
        }



        /// <summary>
        /// Returns matching term names for a pick list as text/value pairs. Scope selection mirrors
        /// searchTermTree, but every search passes true and a limit of 20 to
        /// GraspTermStore.GetTerms, and no tree is built.
        /// </summary>
        [WebMethod]
        public static string getTermNames(string termStoreId, string groupId, string termSetId, string term, string substring)
        {
            try
            {
                 // determine termstore and group
                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
                TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termStoreId));
                if (termStore == null)
                {
                    termStore = session.TermStores[0];
                }

                Group group = termStore.Groups.FirstOrDefault(x => x.Id.ToString().Equals(groupId));
                
                
                // get all terms
                List<Term> terms = new List<Term>();

                if (group != null)
                {  
                    // Set ids are compared as lowercase GUID strings, so a non-matching id falls
                    // through to searching all sets of the group.
                    TermSet termSet = group.TermSets.FirstOrDefault(x => x.Id.ToString().Equals(termSetId));
                    if (termSet != null)
                    {
                            if (term == "")
                        {
                            List<Term> termsInSet = GraspTermStore.GetTerms(termSet, substring, termStore.DefaultLanguage, true, 20);
                            terms.AddRange(termsInSet);
                        }
                        else
                        {
                            Term current;
                            try
                            {
                                // term is tried as a GUID first; non-GUID text makes new Guid
                                // throw and the catch falls back to a label lookup in the set.
                                current = termSet.GetTerm(new Guid(term));
                            }
                            catch (Exception)
                            {
                                current = termSet.GetTerms(term, false).FirstOrDefault();
                            }
                            if (current != null)
                            {
                                // Each subtree root of the term is searched separately with the 20
                                // limit, so several roots can return more than 20 names in total.
                                var nodes = getMultipleRootTerms(termStore, current);

                                foreach (var node in nodes)
                                {
                                    terms.AddRange(GraspTermStore.GetTerms(node, substring, termStore.DefaultLanguage, true, 20));
                                }
                            }
                        }
                    }
                    else // fetch from all termsets
                    {
                        // Every set of the group contributes up to 20 terms.
                        foreach (TermSet set in group.TermSets)
                        {
                                List<Term> termsInSet = GraspTermStore.GetTerms(set, substring, termStore.DefaultLanguage, true,20);
                                terms.AddRange(termsInSet);
                        }

                    }

                }
                else // fetch from all groups and termsets
                {
                    // No matching group: the whole store is searched, up to 20 terms.
                    List<Term> termsInSet = GraspTermStore.GetTerms(termStore, substring, termStore.DefaultLanguage, true, 20);
                    terms.AddRange(termsInSet);
                }

                     

                // text adds the native parent's name after a semicolon, value is the bare name.
                // For example, "Apple" under "Fruit" gives text "Apple; Fruit" and value "Apple";
                // a top-level term gives just "Apple". Extra parents from TermTools are not shown,
                // and equal names from different places produce separate entries.
                return JsonConvert.SerializeObject(
                    terms
                    .Select(x => new { text = x.Name + (x.Parent != null ? "; " + x.Parent.Name : ""), value = x.Name })
                    .ToArray());
            }
            catch (Exception e)
            {
                string message = SPUtility.GetLocalizedString("$Resources:grasp_ajax_error", "TermManager", SPContext.Current.Web.Language);
                Logger.error("TermManagerAjax [getTermNames] Message: " + e.Message);
                return JsonConvert.SerializeObject(new { status = "error", message = message });
            }
        }

        /// <summary>
        /// Client-facing form of the path expansion: the three flags arrive as strings and count as
        /// true only when they equal "true" exactly, so "True" or "1" is false.
        /// </summary>
        [WebMethod]
        public static string expandTermByPath(string termStoreId, string termSetId, string termId, string expandRootTerms, string showTermset, string showGroup)
        {
            try
            {
                return expandTermByPath(termStoreId, termSetId, termId, expandRootTerms == "true", showTermset == "true", showGroup == "true");
            }
            catch (Exception e)
            {
                 string message = SPUtility.GetLocalizedString("$Resources:grasp_ajax_error", "TermManager", SPContext.Current.Web.Language);
                Logger.error("TermManagerAjax [expandTermByPath] Message: " + e.Message);
                return JsonConvert.SerializeObject(new { status = "error", message = message });
            }
        }

        /// <summary>
        /// MessageName gives this overload its own web method name, since a web service cannot
        /// expose two methods under one name; group and term set levels are always hidden here.
        /// </summary>
        [WebMethod(MessageName = "expandTermByPathWithoutGroup")]
        public static string expandTermByPath(string termStoreId, string termSetId, string termId, string expandRootTerms)
        {
            try
            {
                return expandTermByPath(termStoreId, termSetId, termId, expandRootTerms == "true", false, false);
            }
            catch (Exception e)
            {
                 string message = SPUtility.GetLocalizedString("$Resources:grasp_ajax_error", "TermManager", SPContext.Current.Web.Language);
                Logger.error("TermManagerAjax [expandTermByPath] Message: " + e.Message);
                return JsonConvert.SerializeObject(new { status = "error", message = message });
            }
        }

        /// <summary>
        /// Builds the tree path from the store down to one term, or, with no term, store → group →
        /// term set. It has no catch of its own: exceptions reach the calling web method, which
        /// returns the error JSON.
        /// </summary>
        private static String expandTermByPath(string termStoreId, string termSetId, string termId, bool expandRootTerms, bool showTermset, bool showGroup)
        {
            // determine termstore
            TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
            // Unlike the other methods, the store id is parsed as a Guid, so a non-GUID
            // termStoreId throws FormatException instead of falling back to the first store.
            TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.Equals(new Guid(termStoreId)));
            if (termStore == null)
            {
                termStore = session.TermStores[0];
            }

            if (termId != System.Guid.Empty.ToString())
            {
                // get current term
                Term term;
                // With a set id the term is fetched directly from that set; otherwise it is
                // searched across the store.
                if (termSetId != System.Guid.Empty.ToString())
                {
                    term = termStore.GetTerm(new Guid(termSetId), new Guid(termId));
                }
                else
                {
                    term = TreeNodeTools.getTerm(termStore, termId);
                }

                if (term == null)
                {
                    return JsonConvert.SerializeObject(new { error = "TERM_NOT_EXISTS"});
                }

                // A new dictionary and root list per call: only one term's path is built here.
                Dictionary<string, TreeNode> nodedict = new Dictionary<string, TreeNode>();
                List<TreeNode> buildtree = new List<TreeNode>();

                TermstoreTreeNode tree = new TermstoreTreeNode(termStore.Id);


                // create tree structure for each term
                if (!nodedict.ContainsKey(term.Id.ToString()))
                {
                    // This node also records the native parent's id, or the empty GUID for a
                    // top-level term.
                    var node = new TermTreeNode(term.Id, term.Parent != null ? term.Parent.Id : System.Guid.Empty);
                    node.title = term.Name;
                    node.key = term.Name;
                    node.isFolder = false;
                    node.isLazy = term.TermsCount > 0 || TermTools.hasAdditionalChilds(term);
                    node.uri = term.CustomProperties.ContainsKey("uri") ? term.CustomProperties["uri"] : null;

                    var terms = new List<Term>();
                    // The term itself is passed as the list to expand towards, so the path ends at
                    // the requested term.
                    if (termId != "")
                    {
                        terms.Add(term);
                    }

                    // showTermset, showGroup and expandRootTerms come from the caller; the last
                    // two flags are fixed to true here.
                    foreach (var x in TreeNodeTools.createParentsUpToRoot(termStore, term, node, termId != "" ? terms : null, nodedict, showTermset, showGroup, expandRootTerms, true, true))
                    {
                        if (!buildtree.Contains(x))
                        {
                            buildtree.Add(x);
                        }
                    }
                }
                tree.children = buildtree.ToArray();
                return JsonConvert.SerializeObject(tree);
            }
            else
            {
                // presets
                var termset = termStore.GetTermSet(new Guid(termSetId));
                // No term given: termSetId must name an existing set, else termset is null and the
                // next line throws, which the wrapper turns into the error JSON.
                TermstoreTreeNode tree = new TermstoreTreeNode(termStore.Id);

                var term_node = new TermSetTreeNode(termset.Id);
                term_node.title = termset.Name;
                term_node.key = termset.Name;
                // The set is lazy so the client loads its terms next; the group is not lazy
                // because its one set node is already attached.
                term_node.isFolder = true;
                term_node.isLazy = true;

                var group = new GroupTreeNode(termset.Group.Id);
                group.title = termset.Group.Name;
                group.key = termset.Group.Name;
                group.isFolder = true;
                group.isLazy = false;

                group.addChild(term_node);
                tree.addChild(group);
                return JsonConvert.SerializeObject(tree); 
            }
        }

        /// <summary>
        /// Returns all parents of a term as text/value pairs: the native parent first, then each
        /// extra parent from TermTools that resolves in this store. For example, native parent P
        /// with extra parents A and B gives [P, A, B]; an unresolvable GUID is dropped.
        /// </summary>
        [WebMethod]
        public static string getParentTerms(string termStoreId, string termId)
        {
            try
            {
                 // determine termstore
                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
                TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termStoreId));
                if (termStore == null)
                {
                    termStore = session.TermStores[0];
                }

                TermstoreTreeNode tree = new TermstoreTreeNode(termStore.Id);

                // The empty GUID is rejected with ArgumentException, which produces the error
                // JSON.
                if (termId.Equals(System.Guid.Empty.ToString()))
                {
                    throw new ArgumentException();
                }

                // A term that is not found leaves term null, and reading term.Parent then throws,
                // which also produces the error JSON.
                Term term = TreeNodeTools.getTerm(termStore, termId);
                var terms = new List<Term>();
                if (term.Parent != null)
                {
                    terms.Add(term.Parent);
                }
                string [] parents = TermTools.getParentGUIDs(term);
                foreach (var guid in parents)
                {
                    Term current = TreeNodeTools.getTerm(termStore, guid);
                    if (current == null) continue;
                    terms.Add(current);
                }

                return JsonConvert.SerializeObject(
                    terms
                    .Select(x => new { text = x.Name, value = x.Id.ToString() })
                    .ToArray());
            }
            catch (Exception e)
            {
                 string message = SPUtility.GetLocalizedString("$Resources:grasp_ajax_error", "TermManager", SPContext.Current.Web.Language);
                Logger.error("TermManagerAjax [getParentTerms] Message: " + e.Message);
                return JsonConvert.SerializeObject(new { status = "error", message = message });
            }
        }

        /// <summary>
        /// Returns the related terms recorded for a term through TermTools as text/value pairs,
        /// keeping only those that resolve in the chosen store.
        /// </summary>
        [WebMethod]
        public static string getRelatedTerms(string termStoreId, string termId)
        {
            try
            {
                 // determine termstore
                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
                TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termStoreId));
                if (termStore == null)
                {
                    termStore = session.TermStores[0];
                }

                TermstoreTreeNode tree = new TermstoreTreeNode(termStore.Id);

                if (termId.Equals(System.Guid.Empty.ToString()))
                {
                    throw new ArgumentException();
                }

                // Same not-found behaviour as getParentTerms: a null term makes getRelatedGUIDs
                // fail and the error JSON is returned.
                Term term = TreeNodeTools.getTerm(termStore, termId);
                var terms = new List<Term>();
                string [] related = TermTools.getRelatedGUIDs(term);
                foreach (var guid in related)
                {
                    Term current = TreeNodeTools.getTerm(termStore, guid);
                    if (current == null) { // might happen when related term exists in a different termstore
                        continue;
                    }
                    terms.Add(current);
                }

                return JsonConvert.SerializeObject(
                    terms
                    .Select(x => new { text = x.Name, value = x.Id.ToString() })
                    .ToArray());
            }
            catch (Exception e)
            {
                string message = SPUtility.GetLocalizedString("$Resources:grasp_ajax_error", "TermManager", SPContext.Current.Web.Language);
                Logger.error("TermManagerAjax [getRelatedTerms] Message: " + e.Message);
                return JsonConvert.SerializeObject(new { status = "error", message = message });
            }
        }

        /// <summary>
        /// Deletes a term after stripping the extra parent and child links of the term and of every
        /// term in its native subtree, committing after each term, then deletes the top term and
        /// commits again.
        /// </summary>
        [WebMethod]
        public static string deleteTerm(string termStoreId, string termId)
        {
            try
            {
                 // determine termstore
                if (termId.Equals(System.Guid.Empty.ToString()))
                {
                    // The empty GUID is rejected before any store is opened.
                    throw new ArgumentException();
                }

                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
                TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termStoreId));
                if (termStore == null)
                {
                    termStore = session.TermStores[0];
                }

                Term term = TreeNodeTools.getTerm(termStore, termId);

                // create delete list
                List<Term> deletelist = new List<Term>();
                deletelist.Add(term);
                // deletelist grows while it is walked, giving a breadth-first pass over native
                // descendants. For example, A with children B and C, and B with child D, gives the
                // order A, B, C, D and four commits before A is deleted. Terms reached only
                // through extra child links are unlinked but not added to the list.
                for (int i = 0; i < deletelist.Count; i++)
                {
                    Term toDelete = deletelist[i];
                    if (toDelete.TermsCount > 0)
                    {
                        deletelist.AddRange(toDelete.Terms.ToList());
                    }

                    // Each link is removed by its GUID on the term being processed; the lists are
                    // read before the removals start.
                    var children = TermTools.getChildGUIDs(toDelete);
                    foreach (var child in children) {
                        TermTools.removeChildGUID(toDelete, child);
                    }

                    var parents = TermTools.getParentGUIDs(toDelete);
                    foreach (var parent in parents)
                    {
                        TermTools.removeParentGUID(toDelete, parent);
                    }

                    termStore.CommitAll();
                }
                // Only the top term is deleted explicitly; the loop above only removed links from
                // its descendants.
                term.Delete();
                termStore.CommitAll();

                // Success is returned as {status:"success", message:""}.
                StringWriter stringWriter = new StringWriter();
                JsonSerializer js = new JsonSerializer();
                js.Serialize(stringWriter, new
                {
                    status = "success",
                    message = ""
                });
                return stringWriter.ToString();
            }
            catch (Exception e)
            {
                 string message = SPUtility.GetLocalizedString("$Resources:grasp_ajax_error", "TermManager", SPContext.Current.Web.Language);
                Logger.error("TermManagerAjax [deleteTerm] Message: " + e.Message);
                return JsonConvert.SerializeObject(new { status = "error", message = message });
            }
        }

        /// <summary>
        /// Replaces the full parent list of a term with parentGuidAsList (semicolon-separated
        /// GUIDs) by removing parents that are gone and adding new ones, then commits and returns
        /// the term's LastModifiedDate as ticks in t.
        /// </summary>
        [WebMethod]
        public static string updateParentTerms(string termStoreId, string termId, string parentGuidAsList)
        {
            try
            {
                 // determine termstore
                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
                TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termStoreId));
                if (termStore == null)
                {
                    termStore = session.TermStores[0];
                }

                if (termId.Equals(System.Guid.Empty.ToString()))
                {
                    throw new ArgumentException();
                }

                // fetch term
                Term term = TreeNodeTools.getTerm(termStore, termId);


                // An empty list becomes no parents; without this check Split would return one
                // empty string and try to add it as a parent.
                string[] newParents = parentGuidAsList == "" ? new string[] {} : parentGuidAsList.Split(';');

                var oldParents = TermTools.getParentGUIDs(term).ToList();

                // The native parent counts as an old parent, so leaving it out of the new list
                // passes its id to removeParentGUID.
                if (term.Parent != null)
                {
                    oldParents.Add(term.Parent.Id.ToString());
                }

                // Intersect and Except are set operations on exact strings, so duplicates collapse
                // and a GUID in different casing counts as both removed and added. For example,
                // old {P, A} and new {A, B} give removed {P} and added {B}.
                var intersection = newParents.Intersect(oldParents);
                var removed = oldParents.Except(intersection);
                var added = newParents.Except(intersection);

                foreach (string addedGUID in added)
                {
                    TermTools.addParentGUID(term, addedGUID);
                }

                foreach(string removedGUID in removed)
                {
                    TermTools.removeParentGUID(term, removedGUID);
                }
                // All additions and removals are saved in one commit; LastModifiedDate is read
                // after it.
                termStore.CommitAll();


                StringWriter stringWriter = new StringWriter();
                JsonSerializer js = new JsonSerializer();
                js.Serialize(stringWriter, new
                {
                    status = "success",
                    message = "",
                   t = term.LastModifiedDate.Ticks
                });
                return stringWriter.ToString();

           }
            catch (Exception e)
            {
                 string message = SPUtility.GetLocalizedString("$Resources:grasp_ajax_error", "TermManager", SPContext.Current.Web.Language);
                Logger.error("TermManagerAjax [updateParentTerms] Message: " + e.Message);
                return JsonConvert.SerializeObject(new { status = "error", message = message });
            }
        }

        /// <summary>
        /// Replaces the full child list of a term with childGuidAsList, handling native children
        /// and TermTools children together, then commits and returns the LastModifiedDate ticks in
        /// t.
        /// </summary>
        [WebMethod]
        public static string updateChildTerms(string termStoreId, string termId, string childGuidAsList)
        {
            try
            {
                 // determine termstore
                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
                TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termStoreId));
                if (termStore == null)
                {
                    termStore = session.TermStores[0];
                }

                if (termId.Equals(System.Guid.Empty.ToString()))
                {
                    throw new ArgumentException();
                }

                // fetch term
                Term term = TreeNodeTools.getTerm(termStore, termId);


                // An empty string means no children, as with the parent list.
                string[] newChildren = childGuidAsList == "" ? new string[] { } : childGuidAsList.Split(';');

                var oldChildren = TermTools.getChildGUIDs(term).ToList();

                // Native children are merged into the old list without duplicates, so a native
                // child left out of the new list is passed to removeChildGUID.
                foreach (Term child in term.Terms)
                {
                    if (!oldChildren.Contains(child.Id.ToString()))
                    {
                        oldChildren.Add(child.Id.ToString());
                    }
                }

                // Exact-string set difference: old {X, Y} and new {Y, Z} give removed {X} and
                // added {Z}.
                var intersection = newChildren.Intersect(oldChildren);
                var removed = oldChildren.Except(intersection);
                var added = newChildren.Except(intersection);


                foreach (string addedGUID in added)
                {
                    TermTools.addChildGUID(term, addedGUID);
                }

                // removed is a deferred query; Count() and the loop each evaluate it again over
                // the same unchanged lists.
                Logger.debug("removing " + removed.Count() + " children");
                foreach (string removedGUID in removed)
                {
                    Logger.debug("..removing " + removedGUID);
                    TermTools.removeChildGUID(term, removedGUID);
                    Logger.debug("..done");
                }
                Logger.debug("..done");
                termStore.CommitAll();


                StringWriter stringWriter = new StringWriter();
                JsonSerializer js = new JsonSerializer();
                js.Serialize(stringWriter, new
                {
                    status = "success",
                    message = "",
                    t = term.LastModifiedDate.Ticks
                });
                return stringWriter.ToString();

            }
            catch (Exception e)
            {
                 string message = SPUtility.GetLocalizedString("$Resources:grasp_ajax_error", "TermManager", SPContext.Current.Web.Language);
                Logger.error("TermManagerAjax [updateChildTerms] Message: " + e.Message);
                return JsonConvert.SerializeObject(new { status = "error", message = message });
            }
        }

        /// <summary>
        /// Replaces the related-term list of a term with relatedGuidAsList; only TermTools links
        /// are involved, with no native counterpart. Commits and returns the LastModifiedDate ticks
        /// in t.
        /// </summary>
        [WebMethod]
        public static string updateRelatedTerms(string termStoreId, string termId, string relatedGuidAsList)
        {
            try
            {
                 // determine termstore
                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
                TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termStoreId));
                if (termStore == null)
                {
                    termStore = session.TermStores[0];
                }

                if (termId.Equals(System.Guid.Empty.ToString()))
                {
                    throw new ArgumentException();
                }

                // fetch term
                Term term = TreeNodeTools.getTerm(termStore, termId);


                // An empty string means no related terms.
                string[] newRelated = relatedGuidAsList == "" ? new string[] { } : relatedGuidAsList.Split(';');

                var oldRelated = TermTools.getRelatedGUIDs(term).ToList();

                // Same exact-string diff as the parent and child updates: unchanged GUIDs are left
                // untouched.
                var intersection = newRelated.Intersect(oldRelated);
                var removed = oldRelated.Except(intersection);
                var added = newRelated.Except(intersection);

                foreach (string addedGUID in added)
                {
                    TermTools.addRelatedGUID(term, addedGUID);
                }

                Logger.debug("removing " + removed.Count() + " children");
                foreach (string removedGUID in removed)
                {
                    Logger.debug("..removing " + removedGUID);
                    TermTools.removeRelatedGUID(term, removedGUID);
                    Logger.debug("..done");
                }
                Logger.debug("..done");
                termStore.CommitAll();


                StringWriter stringWriter = new StringWriter();
                JsonSerializer js = new JsonSerializer();
                js.Serialize(stringWriter, new
                {
                    status = "success",
                    message = "",
                    t=term.LastModifiedDate.Ticks
                });
                return stringWriter.ToString();

            }
            catch (Exception e)
            {
                 string message = SPUtility.GetLocalizedString("$Resources:grasp_ajax_error", "TermManager", SPContext.Current.Web.Language);
                Logger.error("TermManagerAjax [updateRelatedTerms] Message: " + e.Message);
                return JsonConvert.SerializeObject(new { status = "error", message = message });
            }
        }

        /// <summary>
        /// Lists every term store attached to the site as text/value pairs; the client can send the
        /// value back as termStoreId.
        /// </summary>
        [WebMethod]
        public static string getTermStores()
        {
            try
            {
                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
                TermStoreCollection termstores = session.TermStores;

                return JsonConvert.SerializeObject(
                    termstores
                    .Select(x => new { text = x.Name, value = x.Id.ToString() })
                    );
            }
            catch (Exception e)
            {
                 string message = SPUtility.GetLocalizedString("$Resources:grasp_ajax_error", "TermManager", SPContext.Current.Web.Language);
                Logger.error("TermManagerAjax [getTermStores] Message: " + e.Message);
                return JsonConvert.SerializeObject(new { status = "error", message = message });
            }
        }


        /// <summary>
        /// Returns {taggingRule} with the rule string that TermTools reads from the term.
        /// </summary>
        [WebMethod]
        public static string getTaggingRule(string termStoreId, string termId)
        {
            try
            {
                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
                TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termStoreId));
                if (termStore == null)
                {
                    termStore = session.TermStores[0];
                }

                if (termId.Equals(System.Guid.Empty.ToString()))
                {
                    throw new ArgumentException();
                }

                Term term = TreeNodeTools.getTerm(termStore, termId);
                // A missing term raises NullReferenceException with the id, so the log shows which
                // id failed.
                if (term == null) throw new NullReferenceException("no term found with ID: " + termId);

                string taggingRule = TermTools.getTaggingRule(term);
                StringWriter stringWriter = new StringWriter();
                JsonSerializer js = new JsonSerializer();
                js.Serialize(stringWriter, new
                {
                    taggingRule = taggingRule
                });
                return stringWriter.ToString();
            }
            catch (Exception e)
            {
                 string message = SPUtility.GetLocalizedString("$Resources:grasp_ajax_error", "TermManager", SPContext.Current.Web.Language);
                Logger.error("TermManagerAjax [getTaggingRule] Message: " + e.Message);
                return JsonConvert.SerializeObject(new { status = "error", message = message });
            }

        }

        /// <summary>
        /// Stores taggingRule on the term through TermTools, commits and returns success with the
        /// LastModifiedDate ticks in t.
        /// </summary>
        [WebMethod]
        public static string updateTaggingRule(string termStoreId, string termId, string taggingRule)
        {
            try
            {
                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
                TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termStoreId));
                if (termStore == null)
                {
                    termStore = session.TermStores[0];
                }

                if (termId.Equals(System.Guid.Empty.ToString()))
                {
                    throw new ArgumentException();
                }

                Term term = TreeNodeTools.getTerm(termStore, termId);
                // A missing term stops here, before anything is written.
                if (term == null) throw new NullReferenceException("no term found with ID: " + termId);

                Logger.debug(string.Format("update tagging rule for term with ID '{0}': {1}", termId, taggingRule));
                TermTools.setTaggingRule(term, taggingRule);
                Logger.debug("..done");
                termStore.CommitAll();

                StringWriter stringWriter = new StringWriter();
                JsonSerializer js = new JsonSerializer();
                js.Serialize(stringWriter, new
                {
                    status = "success",
                    message = "",
                    t = term.LastModifiedDate.Ticks
                });
                return stringWriter.ToString();
            }
            catch (Exception e)
            {
                 string message = SPUtility.GetLocalizedString("$Resources:grasp_ajax_error", "TermManager", SPContext.Current.Web.Language);
                Logger.error("TermManagerAjax [updateTaggingRule] Message: " + e.Message);
                return JsonConvert.SerializeObject(new { status = "error", message = message });
            }
        }

        /// <summary>
        /// Returns every custom property of the term as an array of {key, value}; a term without
        /// properties gives an empty array.
        /// </summary>
        [WebMethod]
        public static string getCustomProperties(string termStoreId, string termId)
        {
            try {

                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
                TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termStoreId));
                if (termStore == null)
                {
                    termStore = session.TermStores[0];
                }

                if (termId.Equals(System.Guid.Empty.ToString()))
                {
                    throw new ArgumentException();
                }

                // A term that is not found makes term.CustomProperties throw, which yields the
                // error JSON.
                Term term = TreeNodeTools.getTerm(termStore, termId);
                var list = new List<object>();
                foreach (var key in term.CustomProperties.Keys) {
                    list.Add(new { key = key, value = term.CustomProperties[key]});
                }
                return JsonConvert.SerializeObject(list.ToArray());
            }
            catch (Exception e)
            {
                 string message = SPUtility.GetLocalizedString("$Resources:grasp_ajax_error", "TermManager", SPContext.Current.Web.Language);
                Logger.error("TermManagerAjax [getCustomProperties] Message: " + e.Message);
                return JsonConvert.SerializeObject(new { status = "error", message = message });
            }
        }
        /// <summary>
        /// Returns the subtree root terms that GraspTermStore.getMultiSubtrees reports for a term,
        /// resolved by GUID across the whole store; the callback passed in does nothing. A null
        /// term is rejected with ArgumentException, and both callers check for null before calling.
        /// </summary>
        private static List<Term> getMultipleRootTerms(TermStore termStore, Term term)
        {
            if (term == null)
            {
                throw new ArgumentException();
            }

            // fetch term
            List<Guid> subtreeIds = GraspTermStore.getMultiSubtrees(term, x => { });



            // GetTerm(Guid) searches the whole store, so the roots may lie in other term sets than
            // the one searched by the caller.
            return subtreeIds.Select(x => termStore.GetTerm(x)).ToList();


        }

        /// <summary>
        /// Takes comma-separated term ids, looks each up in every attached store, and for each term
        /// reported by getMultiSubtrees returns its id plus default labels of the term and its
        /// subtree roots: [{key: termId, values: [{key: termId, value: label}, {key: rootId, value:
        /// label}, ...]}].
        /// </summary>
        [WebMethod]
        public static string getMultipleRootNodes(string termIds)
        {
            try
            {
                // An empty string is rejected; other text reaches the lookup loop, where ids that
                // are not found add nothing.
                if (termIds == "")
                {
                    throw new ArgumentException();
                }


                // fetch terms
                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
                var keyvalues = new List<object>();

                List<Term> origs = new List<Term>();
                foreach (TermStore termstore in session.TermStores)
                {
                    // Every id is tried in every store, so an id found in two stores is collected
                    // twice.
                    foreach (string termId in termIds.Split(','))
                    {
                        var item = TreeNodeTools.getTerm(termstore, termId);
                        if (item != null)
                        {
                            origs.Add(item);
                        }
                    }
                }

                // The callback runs with a term t and its root GUIDs and appends one entry to
                // keyvalues each time; the first callback argument is a no-op.
                GraspTermStore.getMultiSubtrees(origs, x => { }, (t, nodes) =>
                {
                    var translations = new List<object>();
                    // First throws when no label is flagged as default, which leads to the error
                    // JSON for the whole request.
                    translations.Add(new { key = t.Id.ToString(), value = t.Labels.First(x => x.IsDefaultForLanguage).Value });

                    // Root GUIDs are resolved in t's own term store.
                    var objnodes = nodes.Select(x => new { 
                        key = x, 
                        value = t.TermStore.GetTerm(x).Labels.First(y => y.IsDefaultForLanguage).Value 
                    }).ToArray();
                    translations.AddRange(objnodes);   

                    keyvalues.Add(new
                    {
                        key = t.Id.ToString(),
                        values = translations.ToArray()
                    });
                });

          

                return JsonConvert.SerializeObject(keyvalues.ToArray());
            }
            catch (Exception e)
            {
                 string message = SPUtility.GetLocalizedString("$Resources:grasp_ajax_error", "TermManager", SPContext.Current.Web.Language);
                Logger.error("TermManagerAjax [getMultipleRootNodes] Message: " + e.Message);
                return JsonConvert.SerializeObject(new { status = "error", message = message });
            }
        }

        /// <summary>
        /// Lists the managed metadata fields found by GraspTools for the current site as {id, name,
        /// list}, where list is the list title, or null for fields not tied to a list.
        /// </summary>
        [WebMethod]
        public static string getManagedMetadataProperties()
        {
            try
            {
                var props = Grasp.ServiceLibrary.Tools.GraspTools.getAllManagedMetadataProperties(SPContext.Current.Site);
               
                return JsonConvert.SerializeObject(
                    props
                    .Select(x => new { id = x.Field.Id.ToString(), name = x.Field.Title, list = (x.List != null ? x.List.Title : null) } )
                    .ToArray()
                    );
            }
            catch (Exception e)
            {
                 string message = SPUtility.GetLocalizedString("$Resources:grasp_ajax_error", "TermManager", SPContext.Current.Web.Language);
                Logger.error("TermManagerAjax [getManagedMetadataProperties] Message: " + e.Message);
                return JsonConvert.SerializeObject(new { status = "error", message = message });
            }
        }



        /// <summary>
        /// Returns tooltip data for a term: its term set and group names, description, parent
        /// labels and synonyms. The store may be given by name or by id; a term that cannot be
        /// found returns an empty string rather than JSON.
        /// </summary>
        [WebMethod]
        public static string getTermTooltip(string termStoreName, string termId)
        {
            try
            {
                // determine termstore
                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
                // termStoreName matches either the store name or the store's Id string.
                TermStore termStore = session.TermStores.FirstOrDefault(x => x.Name.Equals(termStoreName) || x.Id.ToString().Equals(termStoreName));
                Term term = null;
                if (termStore == null)
                {
                    // somtimes the managed property does not contain the termstore name. In order to still find the term, we have to search it manually over all attached term stores.
                    foreach (TermStore termstore in session.TermStores)
                    {
                        // termId must be a GUID string here; other text makes new Guid throw
                        // FormatException and returns the error JSON.
                        term = termstore.GetTerm(new Guid(termId));
                        if (term != null)
                        {
                            // The search stops at the first store that holds the term, and that
                            // store is used for parent lookups below.
                            termStore = term.TermStore;
                            break;
                        }
                    }
                }
                else
                {
                    // When the named store is found, only that store is searched; a term held
                    // elsewhere returns the empty result.
                    term = termStore.GetTerm(new Guid(termId));
                }

                if (term == null)
                {
                    // The empty string is not JSON, so the client has to test for it before
                    // parsing.
                    return "";
                }


                // fetch parents
                var parents = new List<string>();
                // Parents are listed by default label: the native parent first, then extra parents
                // from TermTools that exist in the same store.
                if(term.Parent != null)
                    parents.Add(term.Parent.Labels.First(x => x.IsDefaultForLanguage).Value);

                string[] parentGuids = TermTools.getParentGUIDs(term);

                foreach (string termGuid in parentGuids)
                {
                    Term p = termStore.GetTerm(new Guid(termGuid));
                    if (p == null)
                        continue;
                    parents.Add(p.Labels.First(x => x.IsDefaultForLanguage).Value);
                }

                // fetch synonyms
                var synonyms = new List<string>();
                // Synonyms are all labels of the term not flagged as default.
                synonyms.AddRange(term.Labels.Where(x => !x.IsDefaultForLanguage).Select(x => x.Value));

                // serialize resulting object
                var nodeTooltipData = new TermTooltipData(term.TermSet.Name, term.TermSet.Group.Name, term.GetDescription(), parents, synonyms);
                StringWriter stringWriter = new StringWriter();
                JsonSerializer js = new JsonSerializer();
                js.Serialize(stringWriter, nodeTooltipData);
                return stringWriter.ToString();
            }
            catch(Exception e)
            {
                 string message = SPUtility.GetLocalizedString("$Resources:grasp_ajax_error", "TermManager", SPContext.Current.Web.Language);
                Logger.error("TermManagerAjax [getTermTooltip] Message: " + e.Message);
                return JsonConvert.SerializeObject(new { status = "error", message = message });
            }

        }

    }

}
