using System;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;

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
        Environment.SetEnvironmentVariable("SP_SITE_URL", "http://127.0.0.1:8080");
        // the project's feature definitions, as the build lays them into the hive
        string repository = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        foreach (string file in Directory.GetFiles(Path.Combine(repository, "002_TermManager/src/TermManager/Features"), "*.xml", SearchOption.AllDirectories))
        {
            string target = Path.Combine(Root, "hive/TEMPLATE/FEATURES", Path.GetFileName(Path.GetDirectoryName(file)), Path.GetFileName(file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
    }

    public static SPSite Site() => new SPSite("http://127.0.0.1:8080");

    /// <summary>A new group with one term set in the farm's term store, named uniquely.</summary>
    public static TermSet NewTermSet(TermStore store)
        => store.CreateGroup("Test " + Guid.NewGuid().ToString("N").Substring(0, 8)).CreateTermSet("Set");
}
