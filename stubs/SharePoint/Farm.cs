// Stand-in for SharePoint Server 2013 (not SharePoint): the farm's state, kept in one JSON file.
// Settings (environment variables): SP_FARM_FILE (default build/farm.json), SP_HIVE (default
// build/hive, SharePoint's "15" setup folder) and SP_SITE_URL (default http://127.0.0.1:8080).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Office.Server.Search.Administration;
using Microsoft.SharePoint.Taxonomy;
using Newtonsoft.Json;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>Stand-in only: the farm's settings and its persisted state.</summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class FarmData
    {
        [JsonProperty] internal List<SPSite> Sites = new List<SPSite>();
        [JsonProperty] internal List<TermStore> TermStores = new List<TermStore>();
        [JsonProperty] internal List<int> InstalledLanguages = new List<int>();
        [JsonProperty] internal List<SearchServiceApplicationProxy> SearchProxies = new List<SearchServiceApplicationProxy>();

        internal static string FarmFile => Path.GetFullPath(Environment.GetEnvironmentVariable("SP_FARM_FILE") ?? "build/farm.json");
        internal static string Hive => Path.GetFullPath(Environment.GetEnvironmentVariable("SP_HIVE") ?? "build/hive");
        internal static string SiteUrl => (Environment.GetEnvironmentVariable("SP_SITE_URL") ?? "http://127.0.0.1:8080").TrimEnd('/');

        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            Formatting = Formatting.Indented
        };

        /// <summary>Reads the farm file; a missing one is first written as a new farm.</summary>
        internal static FarmData Load()
        {
            if (!File.Exists(FarmFile)) Save(f => { });
            return Read();
        }

        static FarmData Read()
        {
            string file = FarmFile;
            FarmData farm = File.Exists(file)
                ? JsonConvert.DeserializeObject<FarmData>(WithRetry(() => File.ReadAllText(file)), settings)
                : NewFarm();
            foreach (SPSite site in farm.Sites) site.Link(farm);
            foreach (TermStore store in farm.TermStores) store.Link();
            return farm;
        }

        /// <summary>Applies a change to the farm as it is on disk now and writes it back.</summary>
        internal static void Save(Action<FarmData> change)
        {
            using (var mutex = new Mutex(false, "Global\\sp-standin-" + FarmFile.Aggregate(17, (h, c) => unchecked(h * 31 + c)).ToString("x")))
            {
                mutex.WaitOne();
                try
                {
                    FarmData farm = Read();
                    change(farm);
                    Directory.CreateDirectory(Path.GetDirectoryName(FarmFile));
                    string tmp = FarmFile + "." + Guid.NewGuid().ToString("N");
                    File.WriteAllText(tmp, JsonConvert.SerializeObject(farm, settings));
                    // a rename, so that another process never reads half a file
                    WithRetry(() => { if (File.Exists(FarmFile)) File.Replace(tmp, FarmFile, null); else File.Move(tmp, FarmFile); return 0; });
                }
                finally { mutex.ReleaseMutex(); }
            }
        }

        static T WithRetry<T>(Func<T> io)
        {
            for (int i = 0; ; i++)
            {
                try { return io(); }
                catch (IOException) when (i < 20) { Thread.Sleep(50); }
            }
        }

        internal static void Replace<T>(List<T> list, T item, Func<T, bool> same)
        {
            int i = list.FindIndex(x => same(x));
            if (i < 0) list.Add(item); else list[i] = item;
        }

        internal SPSite Site(Guid id) => Sites.First(s => s.ID == id);

        /// <summary>A new farm: one site collection, one term store, languages 1033 and 1031, one search proxy.</summary>
        static FarmData NewFarm()
        {
            var farm = new FarmData();
            farm.InstalledLanguages.AddRange(new[] { 1033, 1031 });
            farm.Sites.Add(new SPSite(Guid.NewGuid(), SiteUrl, new SPWeb(Guid.NewGuid(), "Home", SiteUrl, 1033)));
            farm.TermStores.Add(new TermStore("Managed Metadata Service", 1033, new List<int> { 1033, 1031 }));
            farm.SearchProxies.Add(new SearchServiceApplicationProxy("Search Service Application"));
            return farm;
        }
    }
}
