/*
 * Builds an in-memory dotNetRDF graph from a list of term sets fixed by the constructor and writes
 * it in one of four RDF syntaxes. Each constructor only gathers term sets; exportTaxonomyAsSKOS
 * walks every term set and all of its terms, asserting triples through two small local helpers,
 * and at the end picks the writer that matches FORMAT. The path overload builds everything in
 * memory before it touches the file. Because uri() alone decides a node's identity, a term gets
 * the same node whether it is reached as itself, as a parent, as a child or as a related term.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using VDS.RDF;
using VDS.RDF.Writing;

namespace Grasp.ServiceLibrary.Data
{
    /// <summary>
    /// Writes the term sets of a site's term stores, of one store, one group or one term set as a
    /// SKOS ontology: a skos:ConceptScheme per term set, a skos:Concept per term with its labels,
    /// descriptions, native and additional parents and children and related terms. A term or term
    /// set keeps the URI of its custom property "uri"; others get _prefix followed by their GUID.
    /// </summary>
    public class SkosExporter
    {
        public enum FORMAT { XML, TURTLE, NTRIPLES, N3 }

        /// <summary>
        /// Gives each of the four FORMAT values a file extension, for callers that name the output
        /// file after the format.
        /// </summary>
        public static readonly Dictionary<FORMAT, string> suffixForFormat = new Dictionary<FORMAT, string>
        {
            { FORMAT.XML, "rdf" }, { FORMAT.TURTLE, "ttl" }, { FORMAT.NTRIPLES, "nt" }, { FORMAT.N3, "n3" }
        };

        private const string SKOS = "http://www.w3.org/2004/02/skos/core#";
        private const string DCTERMS = "http://purl.org/dc/terms/";
        private const string XSD = "http://www.w3.org/2001/XMLSchema#";
        /// <summary>
        /// Namespace of the isAvailableForTagging predicate, which has no SKOS or Dublin Core
        /// counterpart.
        /// </summary>
        private const string TERMSTORE = "urn:termstore:";

        /// <summary>The start of the URIs of terms and term sets that have no "uri".</summary>
        public string _prefix = "urn:uuid:";

        /// <summary>
        /// Filled once by the constructor, so term sets added to the store after construction are
        /// not exported by this instance.
        /// </summary>
        private readonly List<TermSet> termSets;

        public SkosExporter(SPSite site)
        {
            // Takes all term sets of all groups of every term store the site's taxonomy session
            // can reach.
            termSets = new TaxonomySession(site).TermStores.SelectMany(x => x.Groups).SelectMany(x => x.TermSets).ToList();
        }

        public SkosExporter(TermStore termStore)
        {
            termSets = termStore.Groups.SelectMany(x => x.TermSets).ToList();
        }

        public SkosExporter(Group group)
        {
            termSets = group.TermSets.ToList();
        }

        public SkosExporter(TermSet termSet)
        {
            termSets = new List<TermSet> { termSet };
        }

        public void exportTaxonomyAsSKOS(string path, FORMAT format, bool exportAvailableForTagging, bool exportGuid, bool exportCreationDate, bool exportCreator, bool exportModificationDate)
        {
            // the file is created only once the ontology is made, so a failed export leaves none
            var ontology = new MemoryStream();
            exportTaxonomyAsSKOS(ontology, format, exportAvailableForTagging, exportGuid, exportCreationDate, exportCreator, exportModificationDate);
            // The whole ontology is held in memory, and the file is written in one call only after
            // serialization has succeeded.
            File.WriteAllBytes(path, ontology.ToArray());
        }

        /// <summary>Writes the ontology to the stream and leaves it open.</summary>
        public void exportTaxonomyAsSKOS(Stream stream, FORMAT format, bool exportAvailableForTagging, bool exportGuid, bool exportCreationDate, bool exportCreator, bool exportModificationDate)
        {
            IGraph graph = new Graph();
            // Registering the prefixes lets the syntaxes that support them write skos: and
            // dcterms: names in place of full URIs.
            graph.NamespaceMap.AddNamespace("skos", UriFactory.Create(SKOS));
            graph.NamespaceMap.AddNamespace("dcterms", UriFactory.Create(DCTERMS));
            // node turns a URI string into a URI node, and add takes the predicate as a string,
            // which keeps each assertion below to one line; an RDF graph holds each triple once,
            // so a link found twice gives one triple.
            Func<string, INode> node = x => graph.CreateUriNode(UriFactory.Create(x));
            Action<INode, string, INode> add = (s, p, o) => graph.Assert(new Triple(s, node(p), o));

            foreach (TermSet termSet in termSets)
            {
                TermStore store = termSet.TermStore;
                INode scheme = node(uri(termSet));
                add(scheme, "http://www.w3.org/1999/02/22-rdf-syntax-ns#type", node(SKOS + "ConceptScheme"));
                // The scheme's name has no language of its own, so it is tagged with the store's
                // default language.
                add(scheme, SKOS + "prefLabel", graph.CreateLiteralNode(termSet.Name, tag(store.DefaultLanguage)));
                foreach (Term term in termSet.GetAllTerms())
                {
                    INode concept = node(uri(term));
                    add(concept, "http://www.w3.org/1999/02/22-rdf-syntax-ns#type", node(SKOS + "Concept"));
                    add(concept, SKOS + "inScheme", scheme);
                    // Only a term with no native parent is a top concept; a top term that also has
                    // additional parents still gets broader links to them below.
                    if (term.Parent == null)
                    {
                        add(concept, SKOS + "topConceptOf", scheme);
                        add(scheme, SKOS + "hasTopConcept", concept);
                    }
                    foreach (Label label in term.Labels)
                        add(concept, SKOS + (label.IsDefaultForLanguage ? "prefLabel" : "altLabel"), graph.CreateLiteralNode(label.Value, tag(label.Language)));
                    // Descriptions are looked up for every working language of the store, and
                    // languages with an empty or missing description are skipped.
                    foreach (int language in store.Languages)
                        if (!String.IsNullOrEmpty(term.GetDescription(language)))
                            add(concept, SKOS + "definition", graph.CreateLiteralNode(term.GetDescription(language), tag(language)));

                    // Additional parents and children are stored as GUID strings and are resolved
                    // in the term's own store; the null filters below drop the ones that resolve
                    // to no term.
                    IEnumerable<Term> parents = TermTools.getParentGUIDs(term).Select(x => store.GetTerm(new Guid(x)));
                    IEnumerable<Term> children = term.Terms.Concat(TermTools.getChildGUIDs(term).Select(x => store.GetTerm(new Guid(x))));
                    // The native parent comes first and is null for a top term, which the filter
                    // drops, so only real parents produce broader links.
                    foreach (Term parent in new[] { term.Parent }.Concat(parents).Where(x => x != null))
                        add(concept, SKOS + "broader", node(uri(parent)));
                    // Narrower links combine native children with additional children, so a term
                    // that is a native child of one term and an additional child of another is
                    // narrower than both.
                    foreach (Term child in children.Where(x => x != null))
                        add(concept, SKOS + "narrower", node(uri(child)));
                    foreach (Term related in TermTools.getRelatedGUIDs(term).Select(x => store.GetTerm(new Guid(x))).Where(x => x != null))
                        add(concept, SKOS + "related", node(uri(related)));

                    if (exportAvailableForTagging)
                        add(concept, TERMSTORE + "isAvailableForTagging", graph.CreateLiteralNode(term.IsAvailableForTagging ? "true" : "false", UriFactory.Create(XSD + "boolean")));
                    if (exportGuid)
                        add(concept, DCTERMS + "identifier", graph.CreateLiteralNode(term.Id.ToString()));
                    if (exportCreationDate)
                        add(concept, DCTERMS + "created", date(graph, term.CreatedDate));
                    // Creator is written only when the term has a non-empty owner, even if
                    // exportCreator is set.
                    if (exportCreator && !String.IsNullOrEmpty(term.Owner))
                        add(concept, DCTERMS + "creator", graph.CreateLiteralNode(term.Owner));
                    if (exportModificationDate)
                        add(concept, DCTERMS + "modified", date(graph, term.LastModifiedDate));
                }
            }

            // Any FORMAT value other than XML, TURTLE or N3 falls through to N-Triples.
            IRdfWriter writer = format == FORMAT.XML ? new RdfXmlWriter()
                : format == FORMAT.TURTLE ? new CompressingTurtleWriter()
                : format == FORMAT.N3 ? new Notation3Writer()
                : (IRdfWriter)new NTriplesWriter();
            // The encoding is UTF-8 without a byte-order mark; the writer is told to leave the
            // output open, and Flush pushes the buffered text into the stream, which the path
            // overload then reads as bytes.
            StreamWriter output = new StreamWriter(stream, new UTF8Encoding(false));
            writer.Save(graph, output, true);
            output.Flush();
        }

        private string uri(TermSetItem item)
        {
            string uri;
            // A "uri" property is used only when it is a well-formed absolute URI; a relative
            // value such as "A00" falls back to _prefix plus the GUID, giving "urn:uuid:" followed
            // by the id with the default prefix.
            return item.CustomProperties.TryGetValue("uri", out uri) && Uri.IsWellFormedUriString(uri, UriKind.Absolute) ? uri : _prefix + item.Id;
        }

        private static string tag(int lcid)
        {
            // Turns a language id into its culture name for use as a literal's language tag.
            return new CultureInfo(lcid).Name;
        }

        private static INode date(IGraph graph, DateTime value)
        {
            // The value is converted to UTC and written with a literal Z suffix, typed as
            // xsd:dateTime.
            return graph.CreateLiteralNode(value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"), UriFactory.Create(XSD + "dateTime"));
        }
    }
}
