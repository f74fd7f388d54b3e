using System;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;

// The tests share one farm file with each other and with the web host they start: one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Every test runs against its own temporary farm file and hive.</summary>
static class TestFarm
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "termmanager-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("SP_FARM_FILE", Path.Combine(Root, "farm.json"));
        Environment.SetEnvironmentVariable("SP_HIVE", Path.Combine(Root, "hive"));
        Environment.SetEnvironmentVariable("SP_SITE_URL", Url);
        // the project's feature definitions, as the build lays them into the hive
        string repository = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        foreach (string file in Directory.GetFiles(Path.Combine(repository, "TermManager/src/TermManager/Features"), "*.xml", SearchOption.AllDirectories))
        {
            string target = Path.Combine(Root, "hive/TEMPLATE/FEATURES", Path.GetFileName(Path.GetDirectoryName(file)), Path.GetFileName(file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
    }

    /// <summary>The farm's site URL, on a free loopback port: the web host the web tests start serves it.</summary>
    public static readonly string Url = "http://127.0.0.1:" + FreePort();

    static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static SPSite Site() => new SPSite(Url);

    /// <summary>A new group with one term set in the farm's term store, named uniquely.</summary>
    public static TermSet NewTermSet(TermStore store)
        => store.CreateGroup("Test " + Guid.NewGuid().ToString("N").Substring(0, 8)).CreateTermSet("Set");
}
