/*
 * Parses a file with dotNetRDF into a single graph and maps it onto the Scheme and Concept records
 * that TermImporter brings into the taxonomy. The parser is chosen by the file's extension, with
 * detection from the text as a fallback, and a dataset format has all of its graphs merged into
 * one. Concepts are gathered from several kinds of link, not only from their type. Each concept is
 * placed in the first declared scheme it names, and concepts that name none share one extra scheme
 * named after the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VDS.RDF;
using VDS.RDF.Parsing;

namespace Grasp.ServiceLibrary.Data
{
    /// <summary>
    /// Imports a SKOS ontology in any RDF syntax dotNetRDF reads (by the file's extension, else by
    /// its content): a term set per skos:ConceptScheme, a term per skos:Concept.
    /// </summary>
    public class SkosImporter : TermImporter
    {
        private const string SKOS = "http://www.w3.org/2004/02/skos/core#";
        private const string RDF_TYPE = "http://www.w3.org/1999/02/22-rdf-syntax-ns#type";

        /// <summary>
        /// Like TermImporter, the store and group are given either by name or by id and are only
        /// looked up when an import runs.
        /// </summary>
        public SkosImporter(string termStore, string group) : base(termStore, group)
        {
        }

        public SkosImporter(Guid termStoreId, Guid groupId) : base(termStoreId, groupId)
        {
        }

        protected override List<Scheme> readConcepts(Stream content, string fileName)
        {
            IGraph graph = new Graph();
            // The whole content is read into a string first so that any of the three parse paths
            // below can take it.
            string text = new StreamReader(content).ReadToEnd();
            try
            {
                // A null file name becomes an empty one, which matches no definition and so leads
                // to parsing by content.
                string extension = MimeTypesHelper.GetTrueFileExtension(fileName ?? "").ToLower();
                // Takes the first definition that can parse either plain triples or datasets.
                MimeTypeDefinition definition = MimeTypesHelper.GetDefinitionsByFileExtension(extension).FirstOrDefault(x => x.CanParseRdf || x.CanParseRdfDatasets);
                if (definition == null)
                {
                    // The parser is chosen by looking at the text itself.
                    StringParser.Parse(graph, text);
                }
                else if (definition.CanParseRdf)
                {
                    definition.GetRdfParser().Load(graph, new StringReader(text));
                }
                else
                {
                    // Dataset formats are loaded into a triple store, and all of its graphs are
                    // merged into the one graph used below, so which graph a triple came from is
                    // lost.
                    TripleStore store = new TripleStore();
                    definition.GetRdfDatasetParser().Load(store, new StringReader(text));
                    foreach (IGraph part in store.Graphs)
                        graph.Merge(part);
                }
            }
            catch (Exception e)
            {
                // Any parse failure is rethrown as an ArgumentException that names the file and
                // keeps the original exception as the inner one.
                throw new ArgumentException(Path.GetFileName(fileName) + " is not a readable ontology: " + e.Message, e);
            }

            Func<string, INode> node = x => graph.CreateUriNode(UriFactory.Create(x));
            // objects and subjects look up one end of a triple from the other two parts, with the
            // predicate given as a URI string.
            Func<INode, string, IEnumerable<INode>> objects = (s, p) => graph.GetTriplesWithSubjectPredicate(s, node(p)).Select(x => x.Object);
            Func<string, INode, IEnumerable<INode>> subjects = (p, o) => graph.GetTriplesWithPredicateObject(node(p), o).Select(x => x.Subject);
            // literals keeps only literal objects, as pairs of language tag ("" when there is
            // none) and trimmed text.
            Func<INode, string, List<KeyValuePair<string, string>>> literals = (s, p) => objects(s, p).OfType<ILiteralNode>()
                .Select(x => new KeyValuePair<string, string>(x.Language ?? "", x.Value.Trim())).ToList();

            // schemes, then concepts: typed as such, or named by a hierarchy or top concept link
            List<INode> schemeNodes = subjects(RDF_TYPE, node(SKOS + "ConceptScheme")).OfType<IUriNode>().Cast<INode>().ToList();
            // A HashSet keeps each node once; only URI nodes that are not schemes count, so for
            // example "A skos:broader B" with no rdf:type makes both A and B concepts.
            HashSet<INode> conceptNodes = new HashSet<INode>(subjects(RDF_TYPE, node(SKOS + "Concept"))
                .Concat(graph.GetTriplesWithPredicate(node(SKOS + "broader")).SelectMany(x => new[] { x.Subject, x.Object }))
                .Concat(graph.GetTriplesWithPredicate(node(SKOS + "narrower")).SelectMany(x => new[] { x.Subject, x.Object }))
                .Concat(graph.GetTriplesWithPredicate(node(SKOS + "topConceptOf")).Select(x => x.Subject))
                .Concat(graph.GetTriplesWithPredicate(node(SKOS + "hasTopConcept")).Select(x => x.Object))
                .OfType<IUriNode>().Where(x => !schemeNodes.Contains(x)));

            Dictionary<INode, Scheme> schemes = new Dictionary<INode, Scheme>();
            foreach (INode schemeNode in schemeNodes)
            {
                // The scheme's absolute URI is later stored as the term set's "uri" and used to
                // find the term set again on the next import.
                string uri = ((IUriNode)schemeNode).Uri.AbsoluteUri;
                // The name is the first label found, looking at skos:prefLabel, then the two
                // Dublin Core title properties, then rdfs:label, in any language; with none, it is
                // the end of the URI, so a URI ending in "#chapters" gives "chapters".
                string name = literals(schemeNode, SKOS + "prefLabel").Concat(literals(schemeNode, "http://purl.org/dc/terms/title"))
                    .Concat(literals(schemeNode, "http://purl.org/dc/elements/1.1/title")).Concat(literals(schemeNode, "http://www.w3.org/2000/01/rdf-schema#label"))
                    .Select(x => x.Value).FirstOrDefault() ?? localName(uri);
                schemes.Add(schemeNode, new Scheme { Uri = uri, Name = name });
            }
            // This catch-all scheme has no URI, so its term set is matched by name only; it is
            // named after the file without its extension, or "Ontology" when there is no file
            // name.
            Scheme other = new Scheme { Name = Path.GetFileNameWithoutExtension(fileName ?? "Ontology") };

            foreach (IUriNode conceptNode in conceptNodes)
            {
                Concept concept = new Concept { Uri = conceptNode.Uri.AbsoluteUri };
                concept.PrefLabels.AddRange(literals(conceptNode, SKOS + "prefLabel"));
                concept.AltLabels.AddRange(literals(conceptNode, SKOS + "altLabel"));
                concept.Definitions.AddRange(literals(conceptNode, SKOS + "definition"));
                // Broader takes both directions, so "B skos:narrower A" also puts B into A's
                // Broader list; Distinct removes the duplicate when a file states both.
                concept.Broader.AddRange(objects(conceptNode, SKOS + "broader").Concat(subjects(SKOS + "narrower", conceptNode))
                    .OfType<IUriNode>().Select(x => x.Uri.AbsoluteUri).Distinct());
                // Related links are read in both directions, so a link stated once is known from
                // both of its ends.
                concept.Related.AddRange(objects(conceptNode, SKOS + "related").Concat(subjects(SKOS + "related", conceptNode))
                    .OfType<IUriNode>().Select(x => x.Uri.AbsoluteUri).Distinct());
                // inScheme is tried first, then topConceptOf, then hasTopConcept; only schemes
                // typed as skos:ConceptScheme count, and a concept that names none of them goes to
                // the catch-all scheme.
                INode schemeNode = objects(conceptNode, SKOS + "inScheme").Concat(objects(conceptNode, SKOS + "topConceptOf"))
                    .Concat(subjects(SKOS + "hasTopConcept", conceptNode)).FirstOrDefault(schemes.ContainsKey);
                (schemeNode != null ? schemes[schemeNode] : other).Concepts.Add(concept);
            }
            // The catch-all scheme is always returned last, even when empty; TermImporter skips
            // schemes that have no concepts.
            return schemes.Values.Concat(new[] { other }).ToList();
        }
    }
}
