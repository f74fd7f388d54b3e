/*
 * Renders a page of the running web host in headless Chromium and takes the DOM after its scripts
 * have run. It then checks with regular expressions that the term tree browser, opened with a
 * term's store, group, term set and term ids, draws the path down to that term and marks it
 * active.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>The project's client scripts, run by headless Chromium against the web host.</summary>
[Collection("web")]
public class BrowserTests
{
    public BrowserTests(WebHost web) { }

    static string Dom(string url)
    {
        // Each run gets a new temporary profile folder, and the virtual time budget lets the
        // page's scripts run for up to 20 seconds of virtual time before the DOM is dumped to
        // standard output.
        var start = new ProcessStartInfo("chromium", "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking "
            + "--disable-component-update --disable-sync --user-data-dir=" + Directory.CreateTempSubdirectory().FullName + " --virtual-time-budget=20000 --dump-dom \"" + url + "\"")
        { RedirectStandardOutput = true, RedirectStandardError = true };
        using (Process chromium = Process.Start(start))
        {
            // Standard output is read to its end before waiting for exit, so a large DOM can't
            // fill the pipe and stall the browser.
            string dom = chromium.StandardOutput.ReadToEnd();
            chromium.WaitForExit();
            return dom;
        }
    }

    [Fact]
    public void TermTreeBrowserDrawsThePathToTheTermWithTheTermActive()
    {
        var dog = WebData.Term("Dog");
        string dom = Dom(TestFarm.Url + $"/_layouts/15/TermManager/TermTreeBrowser.aspx?termstore={dog.TermStore.Id}&group={dog.TermSet.Group.Id}&termset={dog.TermSet.Id}&term={dog.Id}");
        var titles = Regex.Matches(dom, "class=\"dynatree-title\"[^>]*>([^<]*)<").Select(x => x.Groups[1].Value).ToArray();
        // Dog is expected twice, once after Mammal and once after Pet.
        Assert.Equal(new[] { WebData.GroupName, "Animals", "Animal", "Mammal", "Dog", "Pet", "Dog" }, titles);
        Assert.Matches("dynatree-node dynatree-active\"><span class=\"dynatree-expander\">[^<]*</span><a href=\"#\" class=\"dynatree-title\">Dog<", dom);
    }
}
