// Stand-in for SharePoint Server 2013 (not SharePoint): the farm, its service proxies, setup paths,
// resources and encoding.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Microsoft.Office.Server.Search.Administration;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
        public static SPFarm Local => new SPFarm();

        public SPServiceProxyCollection ServiceProxies { get; } = new SPServiceProxyCollection();
        public SPFeatureDefinitionCollection FeatureDefinitions { get; } = new SPFeatureDefinitionCollection();
    }

    /// <summary>The content service: the stand-in's one web application holds every site collection.</summary>
    public class SPWebService
    {
        public static SPWebService ContentService => new SPWebService();
        public IEnumerable<SPWebApplication> WebApplications => new[] { new SPWebApplication() };

        /// <summary>The features with this id active on the site collections or their webs.</summary>
        public SPFeatureQueryResultCollection QueryFeatures(Guid featureId) => new SPFeatureQueryResultCollection(WebApplications
            .SelectMany(a => a.Sites).SelectMany(s => new[] { s.Features[featureId], s.RootWeb.Features[featureId] }).Where(f => f != null));
    }

    public class SPWebApplication
    {
        public SPSiteCollection Sites => new SPSiteCollection(FarmData.Load().Sites.Select(s => new SPSite(s.ID, SPUrlZone.Default)).ToList());
    }

    public class SPSiteCollection : List<SPSite>
    {
        internal SPSiteCollection(IEnumerable<SPSite> sites) : base(sites) { }
    }

    public class SPServiceProxyCollection
    {
        /// <summary>The farm's one service proxy of that type: the stand-in has the search one.</summary>
        public T GetValue<T>() where T : class
            => typeof(T) == typeof(SearchQueryAndSiteSettingsServiceProxy) ? new SearchQueryAndSiteSettingsServiceProxy() as T : null;
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        /// <summary>The path of a file under the hive ("15" folder); backslashes become slashes.</summary>
        public static string GetVersionedGenericSetupPath(string relativePath, int desiredVersion)
            => Path.Combine(FarmData.Hive, relativePath.Replace('\\', '/'));

        /// <summary>Resolves "$Resources:key" (or "$Resources:file,key") from the hive's Resources/&lt;file&gt;.resx.</summary>
        public static string GetLocalizedString(string source, string defaultResourceFile, uint language)
        {
            if (source == null || !source.StartsWith("$Resources:")) return source;
            string[] parts = source.Substring("$Resources:".Length).TrimEnd(';').Split(',');
            string file = parts.Length > 1 ? parts[0] : defaultResourceFile;
            string key = parts[parts.Length - 1];
            string path = Path.Combine(FarmData.Hive, "Resources", file + ".resx");
            if (!File.Exists(path)) return source;
            XElement data = XDocument.Load(path).Root.Elements("data").FirstOrDefault(d => (string)d.Attribute("name") == key);
            return data == null ? source : (string)data.Element("value");
        }
    }

    public static class SPEncode
    {
        public static string HtmlEncode(string keyword) => WebUtility.HtmlEncode(keyword);
    }
}

namespace Microsoft.Office.Server.Search.Administration
{
    public class SearchQueryAndSiteSettingsServiceProxy
    {
        public IEnumerable<SearchServiceApplicationProxy> ApplicationProxies => FarmData.Load().SearchProxies;
    }

    [Newtonsoft.Json.JsonObject(Newtonsoft.Json.MemberSerialization.OptIn)]
    public class SearchServiceApplicationProxy
    {
        [Newtonsoft.Json.JsonProperty] public Guid Id { get; private set; }
        [Newtonsoft.Json.JsonProperty] public string DisplayName { get; private set; }
        [Newtonsoft.Json.JsonProperty] internal List<Keyword> keywords = new List<Keyword>();

        SearchServiceApplicationProxy() { }
        internal SearchServiceApplicationProxy(string name) { Id = Guid.NewGuid(); DisplayName = name; }

        internal void Save() => FarmData.Save(f => f.SearchProxies.First(p => p.Id == Id).keywords = keywords);
    }

    /// <summary>The search keywords of a site collection.</summary>
    public class Keywords
    {
        readonly SearchServiceApplicationProxy proxy;
        public Keywords(SearchServiceApplicationProxy searchApplication, Uri siteUri)
        {
            // siteUri is ignored, so every site collection shares the proxy's one keyword list,
            // where SharePoint keeps keywords per site collection.
            proxy = FarmData.Load().SearchProxies.First(p => p.Id == searchApplication.Id);
        }
        public KeywordCollection AllKeywords => new KeywordCollection(proxy);
    }

    public class KeywordCollection : IEnumerable<Keyword>
    {
        readonly SearchServiceApplicationProxy proxy;
        internal KeywordCollection(SearchServiceApplicationProxy proxy) { this.proxy = proxy; }

        public int Count => proxy.keywords.Count;

        public Keyword this[string term] => proxy.keywords.FirstOrDefault(k => string.Equals(k.Term, term, StringComparison.OrdinalIgnoreCase))?.In(proxy)
            ?? throw new ArgumentException("Keyword '" + term + "' does not exist.");

        public Keyword Create(string term, DateTime startDate)
        {
            var keyword = new Keyword(term, startDate).In(proxy);
            proxy.keywords.Add(keyword);
            proxy.Save();
            return keyword;
        }

        public IEnumerator<Keyword> GetEnumerator() => proxy.keywords.Select(k => k.In(proxy)).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    [Newtonsoft.Json.JsonObject(Newtonsoft.Json.MemberSerialization.OptIn)]
    public class Keyword
    {
        [Newtonsoft.Json.JsonProperty] public string Term { get; private set; }
        [Newtonsoft.Json.JsonProperty] public DateTime StartDate { get; private set; }
        [Newtonsoft.Json.JsonProperty] internal List<string> synonyms = new List<string>();
        internal SearchServiceApplicationProxy Proxy;

        Keyword() { }
        internal Keyword(string term, DateTime startDate) { Term = term; StartDate = startDate; }
        internal Keyword In(SearchServiceApplicationProxy proxy) { Proxy = proxy; return this; }

        public SynonymCollection Synonyms => new SynonymCollection(this);
    }

    public class SynonymCollection : IEnumerable<Synonym>
    {
        readonly Keyword keyword;
        internal SynonymCollection(Keyword keyword) { this.keyword = keyword; }

        public int Count => keyword.synonyms.Count;

        public Synonym this[string term] => keyword.synonyms.Where(s => string.Equals(s, term, StringComparison.OrdinalIgnoreCase)).Select(s => new Synonym(s)).FirstOrDefault()
            ?? throw new ArgumentException("Synonym '" + term + "' does not exist.");

        public Synonym Create(string term)
        {
            keyword.synonyms.Add(term);
            keyword.Proxy.Save();
            return new Synonym(term);
        }

        public IEnumerator<Synonym> GetEnumerator() => keyword.synonyms.Select(s => new Synonym(s)).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Synonym
    {
        internal Synonym(string term) { Term = term; }
        public string Term { get; }
    }
}
