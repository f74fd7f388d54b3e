// Stand-in for SharePoint Server 2013's web layer (not SharePoint): the request module that gives
// each request its SPContext (site, web, the list a List or ListId query value names, and the user
// named by Basic credentials, unchecked) and the web's language as the thread's culture and UI
// culture. It also answers ASP.NET AJAX page method calls (POST Page.aspx/method, a JSON object of
// the arguments, answer {"d": result}), which Mono's ScriptModule can't, with ASP.NET's rules: a
// method is named by its MessageName, else its name, and a page whose names repeat answers none.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web;
using System.Web.Compilation;
using System.Web.Script.Serialization;
using System.Web.Services;

namespace Microsoft.SharePoint.ApplicationRuntime
{
    public class SPRequestModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.PostMapRequestHandler += (sender, e) =>
            {
                HttpContext http = ((HttpApplication)sender).Context;
                if (http.Request.HttpMethod != "POST" || !http.Request.ContentType.StartsWith("application/json") || http.Request.PathInfo.Length < 2)
                    return;
                SetContext(http.Request);
                var json = new JavaScriptSerializer();
                var arguments = json.Deserialize<Dictionary<string, object>>(new StreamReader(http.Request.InputStream).ReadToEnd()) ?? new Dictionary<string, object>();
                var methods = BuildManager.GetCompiledType(http.Request.FilePath).GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                    .Select(m => (method: m, attribute: (WebMethodAttribute)Attribute.GetCustomAttribute(m, typeof(WebMethodAttribute)))).Where(m => m.attribute != null)
                    .ToLookup(m => string.IsNullOrEmpty(m.attribute.MessageName) ? m.method.Name : m.attribute.MessageName, m => m.method);
                var repeated = methods.FirstOrDefault(m => m.Count() > 1);
                if (repeated != null)
                    throw new InvalidOperationException("The page method name " + repeated.Key + " is used more than once; overloading is not supported.");
                MethodInfo method = methods[http.Request.PathInfo.Substring(1)].SingleOrDefault();
                if (method == null)
                    throw new HttpException(404, "No page method " + http.Request.PathInfo + ".");
                object result = method.Invoke(null, method.GetParameters()
                    .Select(p => Convert.ChangeType(arguments[p.Name], p.ParameterType, CultureInfo.InvariantCulture)).ToArray());
                http.Response.ContentType = "application/json";
                http.Response.Write(json.Serialize(new Dictionary<string, object> { { "d", result } }));
                ((HttpApplication)sender).CompleteRequest();
            };
            application.PreRequestHandlerExecute += (sender, e) => SetContext(((HttpApplication)sender).Request);
        }

        static void SetContext(HttpRequest request)
        {
            SPWeb web = new SPSite(request.Url.AbsoluteUri).OpenWeb();
            SPContext context = SPContext.GetContext(web);
            string credentials = request.Headers["Authorization"];
            if (credentials != null && credentials.StartsWith("Basic "))
                context.UserName = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(credentials.Substring(6))).Split(':')[0];
            string list = request.QueryString["ListId"] ?? request.QueryString["List"];
            if (Guid.TryParse(list, out Guid listId))
                foreach (SPList candidate in web.Lists)
                    if (candidate.ID == listId) context.List = candidate;
            SPContext.Current = context;
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo((int)web.Language);
        }

        public void Dispose() { }
    }
}
