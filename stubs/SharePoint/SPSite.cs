// Stand-in for SharePoint Server 2013 (not SharePoint): site collection, web, context, security.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.SharePoint.Administration;
using Newtonsoft.Json;

namespace Microsoft.SharePoint
{
    public enum SPUrlZone { Default, Intranet, Internet, Custom, Extranet }

    /// <summary>The rights a user holds (SharePoint's values, only those the project checks).</summary>
    [Flags]
    public enum SPBasePermissions : ulong { ViewListItems = 0x1, EditListItems = 0x4 }

    public sealed class SPUserToken
    {
        public static SPUserToken SystemAccount { get; } = new SPUserToken();
    }

    public class SPException : Exception
    {
        public SPException(string message) : base(message) { }
    }

    /// <summary>A site collection, read from the farm file when it is opened.</summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class SPSite : IDisposable
    {
        [JsonProperty] public Guid ID { get; private set; }
        [JsonProperty] public string Url { get; private set; }
        [JsonProperty] SPWeb rootWeb;
        [JsonProperty] internal List<SPFeature> features = new List<SPFeature>();
        internal FarmData Farm;

        SPSite() { }

        internal SPSite(Guid id, string url, SPWeb rootWeb)
        {
            ID = id; Url = url; this.rootWeb = rootWeb;
        }

        public SPSite(string requestUrl) : this(requestUrl, null) { }

        public SPSite(string requestUrl, SPUserToken userToken)
        {
            FarmData farm = FarmData.Load();
            string url = requestUrl.TrimEnd('/');
            SPSite stored = farm.Sites.Where(s => url.Equals(s.Url, StringComparison.OrdinalIgnoreCase)
                    || url.StartsWith(s.Url + "/", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(s => s.Url.Length).FirstOrDefault();
            if (stored == null)
                throw new FileNotFoundException("The site " + requestUrl + " could not be found in the Web application.");
            Open(stored);
        }

        public SPSite(Guid id, SPUrlZone zone)
        {
            SPSite stored = FarmData.Load().Sites.FirstOrDefault(s => s.ID == id);
            if (stored == null)
                throw new FileNotFoundException("The site with the id " + id + " could not be found.");
            Open(stored);
        }

        void Open(SPSite stored)
        {
            ID = stored.ID; Url = stored.Url; rootWeb = stored.rootWeb; features = stored.features; Farm = stored.Farm;
            Link(Farm);
        }

        internal void Link(FarmData farm)
        {
            Farm = farm;
            rootWeb.Link(this);
            foreach (SPFeature f in features) f.Parent = this;
        }

        public SPUrlZone Zone => SPUrlZone.Default;
        public SPWeb RootWeb => rootWeb;
        public SPWeb OpenWeb() => rootWeb;
        public SPFeatureCollection Features => new SPFeatureCollection(features, this, f => f.Site(ID).features = features);
        public string ServerRelativeUrl => new Uri(Url).AbsolutePath;

        public void Dispose() { }

        public override string ToString() => "SPSite Url=" + Url;
    }

    /// <summary>A web: its lists, fields, content types, features and language.</summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class SPWeb : IDisposable
    {
        [JsonProperty] public Guid ID { get; private set; }
        [JsonProperty] public string Title { get; set; }
        [JsonProperty] public string Url { get; private set; }
        [JsonProperty] public uint Language { get; private set; }
        [JsonProperty] internal List<SPList> lists = new List<SPList>();
        [JsonProperty] internal List<SPField> fields = new List<SPField>();
        [JsonProperty] internal List<SPContentType> contentTypes = new List<SPContentType>();
        [JsonProperty] internal List<SPFeature> features = new List<SPFeature>();
        /// <summary>Stand-in only: the shared properties of the web parts on this web's pages, by page path and web part ID.</summary>
        [JsonProperty] internal Dictionary<string, Dictionary<string, string>> webPartProperties = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Stand-in only: the rights that named users hold on the web, its lists and items (sign-in is not
        /// rebuilt: the web host takes the name from a request's Basic credentials, unchecked). No user named
        /// is the site's owner, who holds every right.
        /// </summary>
        [JsonProperty] internal Dictionary<string, SPBasePermissions> userPermissions = new Dictionary<string, SPBasePermissions>();

        SPWeb() { }

        internal SPWeb(Guid id, string title, string url, uint language)
        {
            ID = id; Title = title; Url = url; Language = language;
        }

        internal void Link(SPSite site)
        {
            Site = site;
            foreach (SPList list in lists) list.Link(this);
            foreach (SPField field in fields) field.Fields = Fields;
            foreach (SPFeature f in features) f.Parent = this;
        }

        public SPSite Site { get; private set; }
        public string ServerRelativeUrl => new Uri(Url).AbsolutePath;
        public SPListCollection Lists => new SPListCollection(this);
        public SPFieldCollection Fields => new SPFieldCollection(fields, this, null);
        public SPContentTypeCollection ContentTypes => new SPContentTypeCollection(contentTypes, this, null);
        public SPFeatureCollection Features => new SPFeatureCollection(features, this, f => Persisted(f).features = features);

        internal SPWeb Persisted(FarmData farm) => farm.Site(Site.ID).RootWeb;

        internal void SaveWebPartProperties(string key, Dictionary<string, string> properties)
        {
            webPartProperties[key] = properties;
            FarmData.Save(f => Persisted(f).webPartProperties[key] = properties);
        }

        /// <summary>The item whose file has this server-relative or absolute URL.</summary>
        public SPListItem GetListItem(string strUrl)
        {
            string path = Uri.UnescapeDataString(strUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? new Uri(strUrl).AbsolutePath : strUrl);
            SPListItem item = lists.SelectMany(l => l.items).FirstOrDefault(i => i.File != null && i.File.ServerRelativeUrl.Equals(path, StringComparison.OrdinalIgnoreCase));
            if (item == null)
                throw new FileNotFoundException("The file " + strUrl + " does not exist.");
            return item;
        }

        /// <summary>The file at this web-relative, server-relative or absolute URL.</summary>
        public SPFile GetFile(string strUrl)
        {
            string path = strUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase) || strUrl.StartsWith("/") ? strUrl : ServerRelativeUrl.TrimEnd('/') + "/" + strUrl;
            return GetListItem(path).File;
        }

        /// <summary>The list whose root folder (or a page in it) has this URL.</summary>
        public SPList GetList(string strUrl)
        {
            string path = Uri.UnescapeDataString(strUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? new Uri(strUrl).AbsolutePath : strUrl).TrimEnd('/');
            SPList list = lists.FirstOrDefault(l => path.Equals(l.RootFolder.ServerRelativeUrl, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(l.RootFolder.ServerRelativeUrl + "/", StringComparison.OrdinalIgnoreCase));
            if (list == null)
                throw new FileNotFoundException("The list " + strUrl + " does not exist.");
            return list;
        }

        public void Dispose() { }
    }

    /// <summary>The request's site, web and list; the hosts set it.</summary>
    public class SPContext
    {
        static readonly AsyncLocal<SPContext> current = new AsyncLocal<SPContext>();

        /// <summary>Stand-in: set by the web host for each request, by the shell and by tests.</summary>
        public static SPContext Current { get => current.Value; set => current.Value = value; }

        public static SPContext GetContext(SPWeb web) => new SPContext { Site = web.Site, Web = web };

        public SPSite Site { get; private set; }
        public SPWeb Web { get; private set; }
        public SPList List { get; set; }
        /// <summary>Stand-in only: the user the request names, null for the site's owner.</summary>
        internal string UserName { get; set; }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        /// <summary>The stand-in runs the code as it is.</summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode) => secureCode();
    }

    public class SPLanguage
    {
        internal SPLanguage(int lcid) { LCID = lcid; }
        public int LCID { get; }
        public string LanguageTag => new CultureInfo(LCID).Name;
        public string DisplayName => new CultureInfo(LCID).DisplayName;
    }

    public class SPLanguageCollection : List<SPLanguage>
    {
        internal SPLanguageCollection(IEnumerable<SPLanguage> languages) : base(languages) { }
    }

    public static class SPLanguageSettings
    {
        public static SPLanguageCollection GetGlobalInstalledLanguages(int compatibilityLevel)
            => new SPLanguageCollection(FarmData.Load().InstalledLanguages.Select(l => new SPLanguage(l)));
    }
}
