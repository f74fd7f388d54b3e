/*
 * Carries out the import shared by the SKOS and TBX readers: a subclass turns the content into
 * Scheme and Concept records, and import writes them into the taxonomy in fixed passes. It first
 * indexes the group's existing terms by their "uri" property. It then creates or relabels a term
 * per concept, sets native and additional parents, adds related links, optionally deletes terms,
 * and commits once. The parent pass must come after the label pass, because broader concepts are
 * looked up among terms that the label pass may have just created. Constraint and hierarchy
 * problems are only recorded in ErrorMessages; unreadable or empty content and an unknown store or
 * group id throw ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Grasp.ServiceLibrary.Tools;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;

namespace Grasp.ServiceLibrary.Data
{
    /// <summary>
    /// Base of the importers: reads concept schemes from a file or a list item (the subclass knows
    /// the format) and brings them into a group of a term store, a term set per scheme and a term
    /// per concept, matched to the terms already there by their custom property "uri".
    /// </summary>
    public abstract class TermImporter
    {
        /// <summary>
        /// Custom property key that links terms and term sets to the URI of their concept or
        /// scheme; all matching across imports relies on it.
        /// </summary>
        private const string URI = "uri";

        /// <summary>The problems of the last import; concepts they concern were not imported.</summary>
        public List<string> ErrorMessages { get; private set; }

        /// <summary>
        /// Only one pair of these is filled, depending on the constructor; the other keeps null or
        /// Guid.Empty, and a non-empty id takes precedence in the lookups.
        /// </summary>
        private readonly string termStoreName;
        private readonly string groupName;
        private readonly Guid termStoreId;
        private readonly Guid groupId;
        /// <summary>
        /// Null until initSupportedLanguages or the first import fills it; after that the same list
        /// is kept for later imports by this instance.
        /// </summary>
        private List<int> supportedLanguages;

        protected TermImporter(string termStore, string group)
        {
            ErrorMessages = new List<string>();
            termStoreName = termStore;
            groupName = group;
        }

        protected TermImporter(Guid termStoreId, Guid groupId)
        {
            ErrorMessages = new List<string>();
            this.termStoreId = termStoreId;
            this.groupId = groupId;
        }

        /// <summary>
        /// Uri is null when the format has no scheme URI (TBX, and the SKOS catch-all scheme), in
        /// which case the term set is matched by name only.
        /// </summary>
        protected internal class Scheme
        {
            public string Uri;
            public string Name;
            public readonly List<Concept> Concepts = new List<Concept>();
        }

        protected internal class Concept
        {
            /// <summary>
            /// The URI is the key that matches a concept to an existing term's "uri" property, and
            /// the key that Broader and Related entries refer to.
            /// </summary>
            public string Uri;
            /// <summary>Pairs of language tag ("" for none) and text.</summary>
            public readonly List<KeyValuePair<string, string>> PrefLabels = new List<KeyValuePair<string, string>>();
            /// <summary>
            /// AltLabels become non-default labels (synonyms); Definitions become term
            /// descriptions, one per language.
            /// </summary>
            public readonly List<KeyValuePair<string, string>> AltLabels = new List<KeyValuePair<string, string>>();
            public readonly List<KeyValuePair<string, string>> Definitions = new List<KeyValuePair<string, string>>();
            /// <summary>
            /// Broader and Related hold concept URIs, which are resolved to terms only after every
            /// concept has a term.
            /// </summary>
            public readonly List<string> Broader = new List<string>();
            public readonly List<string> Related = new List<string>();
        }

        /// <summary>Reads the schemes and their concepts; throws when the content can't be read.</summary>
        protected abstract List<Scheme> readConcepts(Stream content, string fileName);

        /// <summary>The schemes of the content; throws when it holds no concept this importer can read.</summary>
        internal List<Scheme> check(Stream content, string fileName)
        {
            List<Scheme> schemes = readConcepts(content, fileName);
            // A file whose schemes all have no concepts, such as SKOS with schemes but no
            // skos:Concept, is rejected before the term store is touched.
            if (!schemes.Any(x => x.Concepts.Count > 0))
                throw new ArgumentException(Path.GetFileName(fileName) + " holds no concept to import.");
            return schemes;
        }

        /// <summary>The languages labels are imported in: the term store's working languages.</summary>
        public void initSupportedLanguages(string termStore, SPSite site)
        {
            // The store is looked up by name here, even when this importer was built with ids, and
            // labels in any other language are skipped by lcid.
            supportedLanguages = findTermStore(new TaxonomySession(site), termStore, Guid.Empty).Languages.ToList();
        }

        public void importTaxonomy(SPSite site, string file, bool createTerms)
        {
            // The path is passed as the file name; messages shorten it with Path.GetFileName.
            using (Stream content = File.OpenRead(file))
                import(site, content, file, null, createTerms, false, false, false, false, false);
        }

        public void importTaxonomy(SPSite site, SPListItem item, bool createTerms)
        {
            using (Stream content = item.File.OpenBinaryStream())
                import(site, content, item.File.Name, item, createTerms, false, false, false, false, false);
        }

        public void updateTaxonomy(SPSite site, string file, bool ignoreConstraints, bool moveTerms, bool deleteObsoleteTerms, bool deleteManuallyCreatedTerms, bool deleteObsoleteLabels)
        {
            using (Stream content = File.OpenRead(file))
                import(site, content, file, null, true, ignoreConstraints, moveTerms, deleteObsoleteTerms, deleteManuallyCreatedTerms, deleteObsoleteLabels);
        }

        public void updateTaxonomy(SPSite site, SPListItem item, bool ignoreConstraints, bool moveTerms, bool deleteObsoleteTerms, bool deleteManuallyCreatedTerms, bool deleteObsoleteLabels)
        {
            using (Stream content = item.File.OpenBinaryStream())
                import(site, content, item.File.Name, item, true, ignoreConstraints, moveTerms, deleteObsoleteTerms, deleteManuallyCreatedTerms, deleteObsoleteLabels);
        }

        /// <summary>
        /// createTerms: concepts without a term get one. ignoreConstraints: concepts breaking a SKOS
        /// label constraint are imported all the same. moveTerms: existing terms move to their
        /// concept's new broader concept (else it becomes an additional parent). deleteObsoleteTerms /
        /// deleteManuallyCreatedTerms: terms of the group with a "uri" the file no longer holds /
        /// without a "uri" are deleted. deleteObsoleteLabels: synonyms the file no longer holds go.
        /// </summary>
        private void import(SPSite site, Stream content, string fileName, SPListItem item, bool createTerms, bool ignoreConstraints,
            bool moveTerms, bool deleteObsoleteTerms, bool deleteManuallyCreatedTerms, bool deleteObsoleteLabels)
        {
            // Messages are cleared at the start, so ErrorMessages describes only the latest call.
            ErrorMessages.Clear();
            // The content is read and checked before any store is opened, so a file that can't be
            // read changes nothing.
            List<Scheme> schemes = check(content, fileName);

            TermStore store = findTermStore(new TaxonomySession(site), termStoreName, termStoreId);
            if (supportedLanguages == null)
                supportedLanguages = store.Languages.ToList();
            Group group = findGroup(store);

            Dictionary<string, Term> terms = new Dictionary<string, Term>();
            // Terms are found in every term set of the group; when two terms share a "uri", the
            // first one found wins and the other is never updated.
            foreach (Term term in group.TermSets.SelectMany(x => x.GetAllTerms()).Where(x => x.CustomProperties.ContainsKey(URI)))
                if (!terms.ContainsKey(term.CustomProperties[URI]))
                    terms.Add(term.CustomProperties[URI], term);

            // labels and descriptions; new terms start at the top of their scheme's term set
            Dictionary<Concept, Term> imported = new Dictionary<Concept, Term>();
            HashSet<Term> created = new HashSet<Term>();
            // Schemes without concepts are skipped, so no empty term set is made for them; a term
            // set is still found or made before its concepts are checked, even if every one of
            // them then fails.
            foreach (Scheme scheme in schemes.Where(x => x.Concepts.Count > 0))
            {
                TermSet termSet = findTermSet(group, scheme);
                foreach (Concept concept in scheme.Concepts)
                {
                    // A concept URI that appears in more than one scheme is imported only once, at
                    // its first occurrence; the check is a scan by URI because the dictionary is
                    // keyed by the Concept object.
                    if (imported.Keys.Any(x => x.Uri == concept.Uri))
                        continue;
                    string name = defaultLabel(store, concept, ignoreConstraints);
                    // A null name means a broken constraint, already recorded; the concept is then
                    // left out of every later pass, including hierarchy and related links.
                    if (name == null)
                        continue;
                    Term term;
                    // An existing term is updated where it is, even if it sits in another term set
                    // of the group than this scheme's.
                    if (!terms.TryGetValue(concept.Uri, out term))
                    {
                        if (!createTerms)
                            continue;
                        // A new term starts at the top of its term set with the chosen name in the
                        // default language; the hierarchy pass moves it under its parent.
                        term = termSet.CreateTerm(name, store.DefaultLanguage);
                        term.SetCustomProperty(URI, concept.Uri);
                        // Adding the term to the index lets concepts handled later, and the
                        // hierarchy pass, find it by URI.
                        terms.Add(concept.Uri, term);
                        created.Add(term);
                    }
                    updateLabels(store, term, concept, name, deleteObsoleteLabels);
                    imported.Add(concept, term);
                }
            }

            // hierarchy: the first broader concept is the native parent, the others additional ones
            foreach (KeyValuePair<Concept, Term> entry in imported)
            {
                Term term = entry.Value;
                // Parents are the broader URIs that resolve to terms of the group, with self links
                // and duplicates removed; these can include terms of concepts skipped in this run,
                // because the index also holds existing terms.
                List<Term> parents = entry.Key.Broader.Where(terms.ContainsKey).Select(x => terms[x]).Where(x => x != term).Distinct().ToList();
                // The current native parent is kept if it is still broader, otherwise the first
                // broader term is chosen; for a term under X with broader [Y, X], native is X,
                // nothing moves and Y becomes an additional parent.
                Term native = parents.Contains(term.Parent) ? term.Parent : parents.FirstOrDefault();
                // Only new terms move unless moveTerms is set; an existing term under X whose only
                // broader is Y stays under X without moveTerms and gets Y as an additional parent.
                bool move = (created.Contains(term) || moveTerms) && native != term.Parent;
                // Moving a term under itself or one of its own descendants is refused and
                // recorded, and the term keeps its current native parent.
                if (move && native != null && isAncestorOrSelf(term, native))
                {
                    error("Concept " + entry.Key.Uri + " can't be moved under its own narrower concept " + native.CustomProperties[URI] + ".");
                    move = false;
                }
                // The native parent the term will have once this entry is done.
                Term parent = move ? native : term.Parent;
                // Every broader term other than the final native parent becomes an additional
                // parent.
                List<string> additional = parents.Where(x => x != parent).Select(x => x.Id.ToString()).ToList();
                // The stored additional parents are pruned before Move runs, so term.Parent here
                // is still the old native parent; entries not wanted any more go when their term
                // is the new native parent or has a "uri", while ones without a "uri", added by
                // hand, stay.
                foreach (string guid in TermTools.getParentGUIDs(term))
                {
                    Term old = store.GetTerm(new Guid(guid));
                    if (!additional.Contains(guid) && (old == null || old == parent || old.CustomProperties.ContainsKey(URI)) && old != term.Parent)
                        TermTools.removeParentGUID(term, guid);
                }
                // Move happens only when the native parent really changes.
                if (move && native != null)
                    term.Move(native);
                else if (move)
                    term.Move(term.TermSet);
                foreach (string guid in additional)
                    TermTools.addParentGUID(term, guid);
            }

            // Related links are added only from each imported concept's own list and are never
            // removed here; the SKOS reader lists both directions, so both terms get the link.
            foreach (KeyValuePair<Concept, Term> entry in imported)
                foreach (string related in entry.Key.Related.Where(terms.ContainsKey))
                    if (terms[related] != entry.Value)
                        TermTools.addRelatedGUID(entry.Value, terms[related].Id.ToString());

            // Deletion runs after the hierarchy pass, so kept terms already hang from their new
            // parents when their old ones are deleted.
            if (deleteObsoleteTerms || deleteManuallyCreatedTerms)
                deleteTerms(group, new HashSet<Term>(imported.Values), deleteObsoleteTerms, deleteManuallyCreatedTerms);

            // All changes made above become persistent only with this single commit.
            store.CommitAll();

            // The deployment is recorded on the list item only when both fields exist;
            // SystemUpdate(false) saves it without creating a new version.
            if (item != null && item.Fields.ContainsField("DeployedToTermstore") && item.Fields.ContainsField("DeployedToGroup"))
            {
                item["DeployedToTermstore"] = store.Name;
                item["DeployedToGroup"] = group.Name;
                item.SystemUpdate(false);
            }
        }

        private void deleteTerms(Group group, HashSet<Term> kept, bool obsolete, bool manuallyCreated)
        {
            // Candidates are terms not imported in this run; those with a "uri" follow the
            // obsolete flag and those without follow the manually-created flag; deepest terms come
            // first so children are handled before their parents.
            List<Term> delete = group.TermSets.SelectMany(x => x.GetAllTerms())
                .Where(x => !kept.Contains(x) && (x.CustomProperties.ContainsKey(URI) ? obsolete : manuallyCreated))
                .OrderByDescending(depth).ToList();
            foreach (Term term in delete)
            {
                // Children that are kept move up to the deleted term's native parent, or to the
                // top of its term set, so they are not deleted along with it; for obsolete X with
                // a kept child Y, Y moves to X's parent.
                foreach (Term child in term.Terms.Where(x => !delete.Contains(x)))
                {
                    if (term.Parent != null)
                        child.Move(term.Parent);
                    else
                        child.Move(term.TermSet);
                }
                // The deleted term's own records of additional parents, children and related terms
                // are cleared before Delete.
                foreach (string guid in TermTools.getParentGUIDs(term))
                    TermTools.removeParentGUID(term, guid);
                foreach (string guid in TermTools.getChildGUIDs(term))
                    TermTools.removeChildGUID(term, guid);
                foreach (string guid in TermTools.getRelatedGUIDs(term))
                    TermTools.removeRelatedGUID(term, guid);
                term.Delete();
            }
        }

        private static int depth(Term term)
        {
            // Counts native ancestors only, so a top term has depth 0.
            int depth = 0;
            for (Term parent = term.Parent; parent != null; parent = parent.Parent)
                depth++;
            return depth;
        }

        private static bool isAncestorOrSelf(Term term, Term other)
        {
            // Climbs native parents from other; true when term is other or one of its native
            // ancestors, while additional parents are not followed.
            for (Term x = other; x != null; x = x.Parent)
                if (x == term)
                    return true;
            return false;
        }

        /// <summary>The label the term gets in the store's default language, or null when a constraint is broken.</summary>
        private string defaultLabel(TermStore store, Concept concept, bool ignoreConstraints)
        {
            string problem = null;
            // The checked constraints are at least one prefLabel, at most one prefLabel per
            // language tag, and no pair of tag and text that is both prefLabel and altLabel; tags
            // are compared as plain strings.
            if (concept.PrefLabels.Count == 0)
                problem = "has no skos:prefLabel";
            else if (concept.PrefLabels.GroupBy(x => x.Key).Any(x => x.Count() > 1))
                problem = "has more than one skos:prefLabel in one language";
            else if (concept.AltLabels.Any(x => concept.PrefLabels.Contains(x)))
                problem = "has a label that is both skos:prefLabel and skos:altLabel";
            // With ignoreConstraints set, the problem is neither recorded nor blocking, and the
            // first label found below is used.
            if (problem != null && !ignoreConstraints)
            {
                error("Concept " + concept.Uri + " " + problem + ".");
                return null;
            }
            // Prefers a prefLabel whose tag maps to the store's default language (untagged ones
            // map there too, through lcid), then an untagged one, then any prefLabel, and lastly
            // the end of the concept's URI.
            IEnumerable<string> names = concept.PrefLabels.Where(x => lcid(store, x.Key) == store.DefaultLanguage).Select(x => x.Value)
                .Concat(concept.PrefLabels.Where(x => x.Key == "").Select(x => x.Value))
                .Concat(concept.PrefLabels.Select(x => x.Value));
            return names.FirstOrDefault() ?? localName(concept.Uri);
        }

        private void updateLabels(TermStore store, Term term, Concept concept, string name, bool deleteObsoleteLabels)
        {
            // One default label per store language; the default language's label is fixed to the
            // name chosen by defaultLabel.
            Dictionary<int, string> defaults = new Dictionary<int, string>();
            defaults[store.DefaultLanguage] = name;
            HashSet<KeyValuePair<int, string>> wanted = new HashSet<KeyValuePair<int, string>>();
            // lcid needs supportedLanguages, which import or initSupportedLanguages has filled
            // before this runs.
            foreach (KeyValuePair<string, string> label in concept.PrefLabels.Concat(concept.AltLabels))
            {
                int? language = lcid(store, label.Key);
                if (language == null)
                    continue;
                // The first prefLabel in a language becomes that language's default; altLabels
                // never do, and a language with only altLabels keeps its current default.
                if (!defaults.ContainsKey(language.Value) && concept.PrefLabels.Contains(label))
                    defaults[language.Value] = label.Value;
                // Labels in languages the store doesn't work with are dropped here and therefore
                // never created.
                wanted.Add(new KeyValuePair<int, string>(language.Value, label.Value));
            }
            foreach (KeyValuePair<int, string> label in defaults)
            {
                // A label with the same language and text is reused and made default; otherwise a
                // new default label is created.
                Label existing = term.Labels.FirstOrDefault(x => x.Language == label.Key && x.Value == label.Value)
                    ?? term.CreateLabel(label.Value, label.Key, true);
                if (!existing.IsDefaultForLanguage)
                    existing.SetAsDefaultForLanguage();
                wanted.Add(label);
            }
            // The remaining wanted labels are created as non-default synonyms when the term
            // doesn't already have them.
            foreach (KeyValuePair<int, string> label in wanted)
                if (!term.Labels.Any(x => x.Language == label.Key && x.Value == label.Value))
                    term.CreateLabel(label.Value, label.Key, false);
            // Only non-default labels can be deleted, so a label that is default after the steps
            // above is never removed.
            if (deleteObsoleteLabels)
                foreach (Label label in term.Labels.Where(x => !x.IsDefaultForLanguage && !wanted.Contains(new KeyValuePair<int, string>(x.Language, x.Value))))
                    label.Delete();
            // Each definition replaces the description for its language, so a later definition in
            // the same language wins; languages with no definition in the file keep their current
            // description.
            foreach (KeyValuePair<string, string> definition in concept.Definitions)
            {
                int? language = lcid(store, definition.Key);
                if (language != null)
                    term.SetDescription(definition.Value, language.Value);
            }
        }

        /// <summary>The store language a language tag stands for ("" for the default one), or null.</summary>
        private int? lcid(TermStore store, string languageTag)
        {
            // The empty tag, used for labels and definitions without a language, maps to the
            // store's default language.
            if (languageTag == "")
                return store.DefaultLanguage;
            try
            {
                // An unknown tag throws CultureNotFoundException and yields null; a neutral tag
                // such as "de" is widened to its specific culture, whose LCID is then checked.
                CultureInfo culture = CultureInfo.GetCultureInfo(languageTag);
                if (culture.IsNeutralCulture)
                    culture = CultureInfo.CreateSpecificCulture(languageTag);
                // A tag maps only to a working language of the store or to its default language;
                // any other tag gives null.
                if (supportedLanguages.Contains(culture.LCID) || culture.LCID == store.DefaultLanguage)
                    return culture.LCID;
            }
            catch (CultureNotFoundException)
            {
            }
            return null;
        }

        private static TermStore findTermStore(TaxonomySession session, string name, Guid id)
        {
            // A non-empty id wins; otherwise the first store whose name matches is used.
            TermStore store = id != Guid.Empty
                ? session.TermStores.FirstOrDefault(x => x.Id == id)
                : session.TermStores.FirstOrDefault(x => x.Name == name);
            if (store == null)
                throw new ArgumentException("Term store '" + (id != Guid.Empty ? id.ToString() : name) + "' does not exist.");
            return store;
        }

        /// <summary>The group by id, or by name; a missing name makes a new group "New Group-xxxxx".</summary>
        private Group findGroup(TermStore store)
        {
            if (groupId != Guid.Empty)
            {
                Group byId = store.GetGroup(groupId);
                if (byId == null)
                    throw new ArgumentException("Group '" + groupId + "' does not exist in term store '" + store.Name + "'.");
                return byId;
            }
            // Without a name, each call makes a differently named group with five random hex
            // digits, so two such imports create two groups.
            string name = String.IsNullOrEmpty(groupName) ? "New Group-" + Guid.NewGuid().ToString("N").Substring(0, 5) : groupName;
            // An existing group with this name is reused instead of creating a second one.
            return store.Groups.FirstOrDefault(x => x.Name == name) ?? store.CreateGroup(name);
        }

        private static TermSet findTermSet(Group group, Scheme scheme)
        {
            // A term set is matched by its "uri" first, when the scheme has one, then by name; a
            // new term set gets the scheme's URI so that the next import finds it by URI.
            TermSet termSet = group.TermSets.FirstOrDefault(x => scheme.Uri != null && x.CustomProperties.ContainsKey(URI) && x.CustomProperties[URI] == scheme.Uri)
                ?? group.TermSets.FirstOrDefault(x => x.Name == scheme.Name);
            if (termSet == null)
            {
                termSet = group.CreateTermSet(scheme.Name);
                if (scheme.Uri != null)
                    termSet.SetCustomProperty(URI, scheme.Uri);
            }
            return termSet;
        }

        /// <summary>The part of a URI after its last '#' or '/'.</summary>
        protected static string localName(string uri)
        {
            // With neither character, LastIndexOfAny gives -1 and the whole string is returned; a
            // URI ending in "#A00" gives "A00".
            return uri.Substring(uri.LastIndexOfAny(new[] { '#', '/' }) + 1);
        }

        protected void error(string message)
        {
            // Problems are both kept for the caller and written to the log.
            ErrorMessages.Add(message);
            Logger.error(message);
        }
    }
}
