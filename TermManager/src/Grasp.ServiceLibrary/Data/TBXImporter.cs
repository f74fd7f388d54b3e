/*
 * Reads TBX XML with LINQ to XML into a single Scheme for TermImporter, and also offers
 * isTBXformat, which looks only at the root element. Elements are matched by local name alone, so
 * any namespace is accepted, as are both the termEntry/langSet and the conceptEntry/langSec
 * element names. Each entry becomes one Concept: its language sets supply a preferred label and
 * synonyms per language, and definitions come from both the entry and its language sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.SharePoint;

namespace Grasp.ServiceLibrary.Data
{
    /// <summary>
    /// Imports a TBX termbase (TermBase eXchange, ISO 30042) into one term set: a term per
    /// termEntry (its "uri" is urn:tbx:&lt;title&gt;#&lt;id&gt;), per langSet its preferred term as the default label and
    /// the others as synonyms, definitions as descriptions.
    /// </summary>
    public class TBXImporter : TermImporter
    {
        /// <summary>
        /// Namespace of the xml:lang attribute that gives each language set its language.
        /// </summary>
        private static readonly XNamespace XML = XNamespace.Xml;

        public TBXImporter(string termStore, string group) : base(termStore, group)
        {
        }

        public TBXImporter(Guid termStoreId, Guid groupId) : base(termStoreId, groupId)
        {
        }

        /// <summary>True when the file is XML whose root element is a TBX one ("martif" or "tbx").</summary>
        public static bool isTBXformat(string path)
        {
            // The file is opened only for the check and closed again before the result is
            // returned.
            using (Stream content = File.OpenRead(path))
                return isTBXformat(content);
        }

        public static bool isTBXformat(SPFile file)
        {
            using (Stream content = file.OpenBinaryStream())
                return isTBXformat(content);
        }

        private static bool isTBXformat(Stream content)
        {
            try
            {
                // Ignoring the DTD lets a TBX file that has a DOCTYPE be read without processing
                // it, where the default setting would throw.
                using (XmlReader reader = XmlReader.Create(content, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }))
                {
                    // Moves past the XML declaration, comments and whitespace to the root element;
                    // the rest of the document is never read, so content that is broken further on
                    // still returns true.
                    reader.MoveToContent();
                    return reader.LocalName == "martif" || reader.LocalName == "tbx";
                }
            }
            catch (XmlException)
            {
                // XML that can't be read up to its root element yields false, while I/O errors are
                // not caught and still propagate.
                return false;
            }
        }

        protected override List<Scheme> readConcepts(Stream content, string fileName)
        {
            XDocument document;
            try
            {
                // The DTD is ignored here as well, so every file that passes isTBXformat's reader
                // settings also loads here.
                document = XDocument.Load(XmlReader.Create(content, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }));
            }
            catch (XmlException e)
            {
                throw new ArgumentException(Path.GetFileName(fileName) + " is not a readable TBX file: " + e.Message, e);
            }
            // The root is checked again because readConcepts can be reached through check without
            // isTBXformat having been called.
            if (document.Root.Name.LocalName != "martif" && document.Root.Name.LocalName != "tbx")
                throw new ArgumentException(Path.GetFileName(fileName) + " is not a TBX file.");

            Func<XElement, string, IEnumerable<XElement>> all = (e, name) => e.Descendants().Where(x => x.Name.LocalName == name);
            // The first title element anywhere in the document names the term set; when it is
            // missing or empty, the file name without its extension is used.
            string title = all(document.Root, "title").Select(x => x.Value.Trim()).FirstOrDefault();
            Scheme scheme = new Scheme { Name = String.IsNullOrEmpty(title) ? Path.GetFileNameWithoutExtension(fileName) : title };

            int number = 0;
            // All termEntry elements come before all conceptEntry elements, and number counts
            // across both, so the third entry overall with no id gets "termEntry3".
            foreach (XElement entry in all(document.Root, "termEntry").Concat(all(document.Root, "conceptEntry")))
            {
                number++;
                // The scheme name is escaped in the URI, so a title "My base" and entry id "c12"
                // give "urn:tbx:My%20base#c12"; changing the title changes every URI and so breaks
                // matching with terms imported before.
                Concept concept = new Concept { Uri = "urn:tbx:" + Uri.EscapeDataString(scheme.Name) + "#" + ((string)entry.Attribute("id") ?? "termEntry" + number) };
                // Definitions placed directly on the entry get the empty language tag, which
                // TermImporter maps to the store's default language.
                concept.Definitions.AddRange(definitions(entry, ""));
                // Only direct children are taken as language sets; a langSet without xml:lang gets
                // the empty tag as well.
                foreach (XElement langSet in entry.Elements().Where(x => x.Name.LocalName == "langSet" || x.Name.LocalName == "langSec"))
                {
                    string language = (string)langSet.Attribute(XML + "lang") ?? "";
                    concept.Definitions.AddRange(definitions(langSet, language));
                    // Terms are collected from anywhere inside the language set, whether or not
                    // they are wrapped in grouping elements.
                    List<XElement> terms = all(langSet, "term").ToList();
                    // A term is preferred when a termNote beside it has administrativeStatus text
                    // starting with "preferred"; without one, the first term is, so each language
                    // set that has terms gives exactly one prefLabel, and two sets with the same
                    // language give two, which TermImporter reports.
                    XElement preferred = terms.FirstOrDefault(x => x.Parent.Elements().Any(n => n.Name.LocalName == "termNote"
                        && (string)n.Attribute("type") == "administrativeStatus" && n.Value.StartsWith("preferred"))) ?? terms.FirstOrDefault();
                    foreach (XElement term in terms)
                    {
                        KeyValuePair<string, string> label = new KeyValuePair<string, string>(language, term.Value.Trim());
                        if (term == preferred)
                            concept.PrefLabels.Add(label);
                        else
                            concept.AltLabels.Add(label);
                    }
                }
                scheme.Concepts.Add(concept);
            }
            return new List<Scheme> { scheme };
        }

        private static IEnumerable<KeyValuePair<string, string>> definitions(XElement parent, string language)
        {
            // Takes definition descrips that are direct children or sit inside a descripGrp,
            // trimmed and paired with the given language.
            return parent.Elements().SelectMany(x => x.Name.LocalName == "descripGrp" ? x.Elements() : new[] { x })
                .Where(x => x.Name.LocalName == "descrip" && (string)x.Attribute("type") == "definition")
                .Select(x => new KeyValuePair<string, string>(language, x.Value.Trim()));
        }
    }
}
