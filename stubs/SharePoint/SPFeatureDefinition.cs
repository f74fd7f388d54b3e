// Stand-in for SharePoint Server 2013 (not SharePoint): feature definitions, read from the hive's
// TEMPLATE/FEATURES/<name>/Feature.xml and their element manifests, and the list item receivers
// that active features register.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public enum SPFeatureScope { Farm, WebApplication, Site, Web }

    public class SPFeatureDefinition
    {
        static readonly XNamespace ns = "http://schemas.microsoft.com/sharepoint/";
        readonly string folder;

        internal SPFeatureDefinition(string featureXml)
        {
            folder = Path.GetDirectoryName(featureXml);
            XElement feature = XDocument.Load(featureXml).Root;
            Id = new Guid((string)feature.Attribute("Id"));
            DisplayName = Path.GetFileName(folder);
            Scope = (SPFeatureScope)Enum.Parse(typeof(SPFeatureScope), (string)feature.Attribute("Scope") ?? "Web");
            ReceiverAssembly = (string)feature.Attribute("ReceiverAssembly");
            ReceiverClass = (string)feature.Attribute("ReceiverClass");
            Elements = feature.Descendants(ns + "ElementManifest")
                .Select(m => XDocument.Load(Path.Combine(folder, ((string)m.Attribute("Location")).Replace('\\', '/'))).Root).ToList();
        }

        public Guid Id { get; }
        public string DisplayName { get; }
        public SPFeatureScope Scope { get; }
        public string ReceiverAssembly { get; }
        public string ReceiverClass { get; }
        internal List<XElement> Elements { get; }

        /// <summary>The elements of the feature's element manifests.</summary>
        public SPElementDefinitionCollection GetElementDefinitions(System.Globalization.CultureInfo culture)
            => new SPElementDefinitionCollection(Elements.SelectMany(e => e.Elements()).Select(e => new SPElementDefinition(e)));

        internal static IEnumerable<SPFeatureDefinition> All
        {
            get
            {
                string features = Path.Combine(FarmData.Hive, "TEMPLATE", "FEATURES");
                return Directory.Exists(features)
                    ? Directory.GetDirectories(features).Select(d => Path.Combine(d, "Feature.xml")).Where(File.Exists).Select(f => new SPFeatureDefinition(f)).ToList()
                    : new List<SPFeatureDefinition>();
            }
        }

        /// <summary>A receiver of the solution's assembly, which SharePoint keeps in the GAC and the stand-in beside the program.</summary>
        internal static T Create<T>(string className, string assembly) => (T)Activator.CreateInstance(Type.GetType(className + ", " + assembly, false)
            ?? System.Reflection.Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, new System.Reflection.AssemblyName(assembly).Name + ".dll")).GetType(className, true));

        /// <summary>Runs an event of the definition's feature receiver, if it has one.</summary>
        internal static void Run(Guid featureId, SPFeature feature, Action<SPFeatureReceiver, SPFeatureReceiverProperties> e)
        {
            SPFeatureDefinition definition = All.FirstOrDefault(d => d.Id == featureId);
            if (definition?.ReceiverClass != null)
                e(Create<SPFeatureReceiver>(definition.ReceiverClass, definition.ReceiverAssembly), new SPFeatureReceiverProperties { Feature = feature, Definition = definition });
        }

        /// <summary>
        /// Runs the receivers of one event type that the features active on the list's site and web
        /// register for its template; false when one cancelled (its message in properties).
        /// </summary>
        internal static bool FireItemEvent(SPList list, string type, SPItemEventProperties properties)
        {
            // features are read as they are now, as SharePoint reads them for each event
            SPWeb web = list.ParentWeb;
            SPSite stored = FarmData.Load().Site(web.Site.ID);
            web.Site.features = stored.features;
            web.features = stored.RootWeb.features;
            web.Link(web.Site);
            var active = new HashSet<Guid>(web.Site.features.Concat(web.features).Select(f => f.DefinitionId));
            var receivers = All.Where(d => active.Contains(d.Id)).SelectMany(d => d.Elements)
                .SelectMany(e => e.Elements(ns + "Receivers")).Where(r => (string)r.Attribute("ListTemplateId") == ((int)list.BaseTemplate).ToString())
                .SelectMany(r => r.Elements(ns + "Receiver")).Where(r => (string)r.Element(ns + "Type") == type)
                .OrderBy(r => (int?)r.Element(ns + "SequenceNumber") ?? 10000);
            foreach (XElement receiver in receivers)
            {
                var instance = Create<SPItemEventReceiver>((string)receiver.Element(ns + "Class"), (string)receiver.Element(ns + "Assembly"));
                typeof(SPItemEventReceiver).GetMethod(type).Invoke(instance, new object[] { properties });
                if (properties.Status != SPEventReceiverStatus.Continue) return false;
            }
            return true;
        }
    }

    public class SPElementDefinition
    {
        internal SPElementDefinition(XElement element)
        {
            ElementType = element.Name.LocalName;
            var document = new System.Xml.XmlDocument();
            document.LoadXml(element.ToString());
            XmlDefinition = document.DocumentElement;
        }

        public string ElementType { get; }
        public System.Xml.XmlNode XmlDefinition { get; }
    }

    public class SPElementDefinitionCollection : List<SPElementDefinition>
    {
        internal SPElementDefinitionCollection(IEnumerable<SPElementDefinition> elements) : base(elements) { }
    }

    /// <summary>The feature definitions installed in the hive.</summary>
    public class SPFeatureDefinitionCollection : IEnumerable<SPFeatureDefinition>
    {
        public SPFeatureDefinition this[string name] => SPFeatureDefinition.All.FirstOrDefault(d => d.DisplayName == name)
            ?? throw new ArgumentException("The feature '" + name + "' is not installed in this farm.");

        public SPFeatureDefinition this[Guid featureId] => SPFeatureDefinition.All.FirstOrDefault(d => d.Id == featureId);

        /// <summary>
        /// Uninstalling: runs FeatureUninstalling once, with the definition and no feature (as SharePoint does), then
        /// deactivates the feature wherever it is active.
        /// </summary>
        public void Remove(Guid featureId, bool force)
        {
            SPFeatureDefinition.Run(featureId, null, (r, p) => r.FeatureUninstalling(p));
            foreach (SPSite stored in FarmData.Load().Sites)
            {
                var site = new SPSite(stored.ID, SPUrlZone.Default);
                foreach (SPFeatureCollection features in new[] { site.Features, site.RootWeb.Features })
                    if (features[featureId] != null) features.Remove(featureId, true);
            }
        }

        public IEnumerator<SPFeatureDefinition> GetEnumerator() => SPFeatureDefinition.All.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
