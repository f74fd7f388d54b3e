using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>The stand-in web host (README's start command, without its build) on the tests' farm file and site URL.</summary>
public class WebHost : IDisposable
{
    readonly Process host;
    public readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };

    public WebHost()
    {
        string repository = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        var start = new ProcessStartInfo("bash", "stubs/SharePoint.Web/host.sh --no-build") { WorkingDirectory = repository, RedirectStandardOutput = true };
        start.Environment["SP_HIVE"] = Path.Combine(repository, "build/hive");
        host = Process.Start(start);
        for (int i = 0; ; i++)
        {
            try
            {
                if (Client.GetAsync(TestFarm.Url + "/_layouts/15/TermManager/UploadOntologyErrorHandler.aspx").Result.IsSuccessStatusCode)
                    break;
            }
            catch (AggregateException) when (i < 120) { }
            Thread.Sleep(500);
        }
    }

    public string Get(string path) => Client.GetStringAsync(TestFarm.Url + path).Result;

    /// <summary>Calls a page method of TermManagerAjax.aspx and returns the JSON string it answers.</summary>
    public string Ajax(string method, string json)
    {
        var response = Client.PostAsync(TestFarm.Url + "/_layouts/15/TermManager/TermManagerAjax.aspx/" + method,
            new StringContent(json, Encoding.UTF8, "application/json")).Result;
        return (string)Newtonsoft.Json.Linq.JObject.Parse(response.Content.ReadAsStringAsync().Result)["d"];
    }

    /// <summary>
    /// Posts a page back as a browser would: the hidden fields of the last HTML (__VIEWSTATE, ...)
    /// plus the given form fields (control name = value). Returns the new HTML.
    /// </summary>
    public string PostBack(string path, string html, params (string name, string value)[] fields)
        => Send(path, html, null, fields).Content.ReadAsStringAsync().Result;

    /// <summary>The same, answering the response (a download's headers); a file (field, file name, content) makes it multipart.</summary>
    public HttpResponseMessage Send(string path, string html, (string name, string fileName, string content)? file, params (string name, string value)[] fields)
    {
        var form = new List<KeyValuePair<string, string>>();
        foreach (Match hidden in Regex.Matches(html, "<input[^>]*type=\"hidden\"[^>]*>"))
        {
            string name = Regex.Match(hidden.Value, "name=\"([^\"]*)\"").Groups[1].Value;
            if (name != "" && !fields.Any(x => x.name == name))
                form.Add(new KeyValuePair<string, string>(name, WebUtility.HtmlDecode(Regex.Match(hidden.Value, "value=\"([^\"]*)\"").Groups[1].Value)));
        }
        form.AddRange(fields.Select(x => new KeyValuePair<string, string>(x.name, x.value)));
        HttpContent content = new FormUrlEncodedContent(form);
        if (file is (string field, string fileName, string text))
        {
            var multipart = new MultipartFormDataContent();
            foreach (var x in form)
                multipart.Add(new StringContent(x.Value), "\"" + x.Key + "\"");
            multipart.Add(new StringContent(text), "\"" + field + "\"", "\"" + fileName + "\"");
            content = multipart;
        }
        return Client.PostAsync(TestFarm.Url + path, content).Result;
    }

    public void Dispose()
    {
        Process.Start("kill", "-TERM " + host.Id).WaitForExit();
        host.WaitForExit(10000);
    }
}

[CollectionDefinition("web")]
public class WebCollection : ICollectionFixture<WebHost> { }
