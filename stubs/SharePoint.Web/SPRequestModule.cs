// Stand-in for SharePoint Server 2013's web layer (not SharePoint): the request module that gives
// each request its SPContext (site, web, and the list a List or ListId query value names) and the
// web's language as the thread's culture and UI culture.
using System;
using System.Globalization;
using System.Threading;
using System.Web;

namespace Microsoft.SharePoint.ApplicationRuntime
{
    public class SPRequestModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.PreRequestHandlerExecute += (sender, e) =>
            {
                HttpRequest request = ((HttpApplication)sender).Request;
                SPWeb web = new SPSite(request.Url.AbsoluteUri).OpenWeb();
                SPContext context = SPContext.GetContext(web);
                string list = request.QueryString["ListId"] ?? request.QueryString["List"];
                if (Guid.TryParse(list, out Guid listId))
                    foreach (SPList candidate in web.Lists)
                        if (candidate.ID == listId) context.List = candidate;
                SPContext.Current = context;
                Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo((int)web.Language);
            };
        }

        public void Dispose() { }
    }
}
