using System;
using Microsoft.SharePoint.PowerShell;
using System.Management.Automation;
using Microsoft.SharePoint.Administration;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Grasp.ServiceLibrary.Tools;
using VDS.RDF;
using VDS.RDF.Writing;
using VDS.RDF.Query;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace GraspServiceApplication.cmdlet
{
    /// <summary>
    /// Translates a ClaML classification file (e.g. ICD-10) into a SKOS file in RDF/XML beside it:
    /// same path, extension .rdf. Each Class becomes a concept &lt;file URI&gt;#&lt;code&gt;.
    /// </summary>
    [Cmdlet(VerbsCommon.Push, "GraspClaML2SKOS", SupportsShouldProcess = false)]
    [Guid("4B219848-E3F2-462A-9FBF-F876B61FB585")]
    class GraspClaML2SKOS : SPSetCmdletBase<SPFarm>
    {
        //MANDATORY
        [Parameter(Mandatory=true, ValueFromPipeline=false, Position=0)]
        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }
        string fileName;
        /// <summary>
        /// Writes the SKOS file and prints its path. A missing, malformed or non-ClaML file throws
        /// before anything is written.
        /// </summary>
        protected override void UpdateDataObject()
        {
            Console.WriteLine("Translating ClaML file into SKOS format...");
            Console.WriteLine("\tSKOS file=" + translate(this.GetUnresolvedProviderPathFromPSPath(this.FileName)));
            Console.WriteLine("done.");
        }

        const string SKOS = "http://www.w3.org/2004/02/skos/core#";

        /// <summary>
        /// One skos:ConceptScheme (the file URI, labelled with the Title) and one skos:Concept per
        /// Class: prefLabel from the "preferred" rubric, altLabel from "preferredLong" and
        /// "inclusion", definition from "definition" (each Label with its xml:lang), broader from
        /// SuperClass, narrower from SubClass; classes without SuperClass are top concepts.
        /// </summary>
        private string translate(string file)
        {
            XElement claml = XDocument.Load(file, LoadOptions.PreserveWhitespace).Root;
            if (claml.Name.LocalName != "ClaML")
            {
                throw new InvalidDataException(file + " is not a ClaML file: its root element is " + claml.Name.LocalName + ".");
            }
            string baseUri = new Uri(file).AbsoluteUri;
            Graph graph = new Graph();
            graph.NamespaceMap.AddNamespace("skos", new Uri(SKOS));
            INode type = graph.CreateUriNode(new Uri("http://www.w3.org/1999/02/22-rdf-syntax-ns#type"));
            Func<string, INode> skos = name => graph.CreateUriNode(new Uri(SKOS + name));
            Func<string, INode> concept = code => graph.CreateUriNode(new Uri(baseUri + "#" + code));

            INode scheme = graph.CreateUriNode(new Uri(baseUri));
            XElement title = claml.Element("Title");
            graph.Assert(scheme, type, skos("ConceptScheme"));
            graph.Assert(scheme, skos("prefLabel"), graph.CreateLiteralNode(title != null ? text(title) : Path.GetFileNameWithoutExtension(file)));

            foreach (XElement cls in claml.Elements("Class"))
            {
                INode c = concept((string)cls.Attribute("code"));
                graph.Assert(c, type, skos("Concept"));
                graph.Assert(c, skos("inScheme"), scheme);
                foreach (XElement label in cls.Elements("Rubric").Elements("Label"))
                {
                    string kind = (string)label.Parent.Attribute("kind");
                    string property = kind == "preferred" ? "prefLabel" : kind == "preferredLong" || kind == "inclusion" ? "altLabel" : kind == "definition" ? "definition" : null;
                    string lang = label.AncestorsAndSelf().Select(e => (string)e.Attribute(XNamespace.Xml + "lang")).FirstOrDefault(l => !string.IsNullOrEmpty(l));
                    if (property != null)
                    {
                        graph.Assert(c, skos(property), lang == null ? graph.CreateLiteralNode(text(label)) : graph.CreateLiteralNode(text(label), lang));
                    }
                }
                foreach (XElement super in cls.Elements("SuperClass"))
                {
                    graph.Assert(c, skos("broader"), concept((string)super.Attribute("code")));
                }
                foreach (XElement sub in cls.Elements("SubClass"))
                {
                    graph.Assert(c, skos("narrower"), concept((string)sub.Attribute("code")));
                }
                if (!cls.Elements("SuperClass").Any())
                {
                    graph.Assert(c, skos("topConceptOf"), scheme);
                    graph.Assert(scheme, skos("hasTopConcept"), c);
                }
            }

            string output = Path.ChangeExtension(file, ".rdf");
            new RdfXmlWriter().Save(graph, output);
            return output;
        }

        /// <summary>
        /// The text of a label or title, whitespace-normalised; Reference and Term stay inline, other
        /// parts (Fragment, Para, List, ...) are set apart by a space.
        /// </summary>
        private static string text(XElement element)
        {
            return Regex.Replace(string.Concat(element.Nodes().Select(n => n is XElement e
                ? (e.Name.LocalName == "Reference" || e.Name.LocalName == "Term" ? text(e) : " " + text(e) + " ")
                : (n as XText)?.Value)), @"\s+", " ").Trim();
        }
    }
}
