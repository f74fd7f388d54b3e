// Stand-in for SharePoint Server 2013's web layer (not SharePoint): the web part manager, with the
// System.Web.UI.WebControls.WebParts types Mono's System.Web lacks (the manager, connection
// attributes and collections, connections). Connection points are Mono's types, subclassed here
// because Mono leaves GetObject and SetObject unimplemented. Connections are activated when the
// page's Load phase is complete, as ASP.NET does, so every control's Page_Load has run first.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using SharePointWebPart = Microsoft.SharePoint.WebPartPages.WebPart;

namespace System.Web.UI.WebControls.WebParts
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ConnectionProviderAttribute : Attribute
    {
        public ConnectionProviderAttribute(string displayName, string id) { DisplayName = displayName; ID = id; }
        public string DisplayName { get; }
        public string ID { get; }
        public bool AllowsMultipleConnections { get; set; } = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ConnectionConsumerAttribute : Attribute
    {
        public ConnectionConsumerAttribute(string displayName, string id) { DisplayName = displayName; ID = id; }
        public string DisplayName { get; }
        public string ID { get; }
        public bool AllowsMultipleConnections { get; set; }
    }

    /// <summary>Calls the provider's [ConnectionProvider] method.</summary>
    sealed class MethodProviderConnectionPoint : ProviderConnectionPoint
    {
        readonly MethodInfo method;

        internal MethodProviderConnectionPoint(MethodInfo method, ConnectionProviderAttribute a)
            : base(method, method.ReturnType, method.DeclaringType, a.DisplayName, a.ID, a.AllowsMultipleConnections) { this.method = method; }

        public override object GetObject(Control control) => method.Invoke(control, null);
    }

    /// <summary>Hands the provider's interface to the consumer's [ConnectionConsumer] method.</summary>
    sealed class MethodConsumerConnectionPoint : ConsumerConnectionPoint
    {
        readonly MethodInfo method;

        internal MethodConsumerConnectionPoint(MethodInfo method, ConnectionConsumerAttribute a)
            : base(method, method.GetParameters()[0].ParameterType, method.DeclaringType, a.DisplayName, a.ID, a.AllowsMultipleConnections) { this.method = method; }

        public override void SetObject(Control control, object data) => method.Invoke(control, new[] { data });
    }

    public class ProviderConnectionPointCollection : ReadOnlyCollectionBase
    {
        internal ProviderConnectionPointCollection(IEnumerable<ProviderConnectionPoint> points) { InnerList.AddRange(points.ToList()); }
        public ProviderConnectionPoint this[int index] => (ProviderConnectionPoint)InnerList[index];
        public ProviderConnectionPoint this[string id] => InnerList.Cast<ProviderConnectionPoint>().FirstOrDefault(p => p.ID == id);
    }

    public class ConsumerConnectionPointCollection : ReadOnlyCollectionBase
    {
        internal ConsumerConnectionPointCollection(IEnumerable<ConsumerConnectionPoint> points) { InnerList.AddRange(points.ToList()); }
        public ConsumerConnectionPoint this[int index] => (ConsumerConnectionPoint)InnerList[index];
        public ConsumerConnectionPoint this[string id] => InnerList.Cast<ConsumerConnectionPoint>().FirstOrDefault(p => p.ID == id);
    }

    /// <summary>The page's web parts, in document order.</summary>
    public class WebPartCollection : ReadOnlyCollectionBase
    {
        internal WebPartCollection(IEnumerable<SharePointWebPart> webParts) { InnerList.AddRange(webParts.ToList()); }
        public SharePointWebPart this[int index] => (SharePointWebPart)InnerList[index];
    }

    /// <summary>A connection; a page's kept one names its parts and points by ID.</summary>
    public class WebPartConnection
    {
        public string ID { get; set; }
        public string ProviderID { get; set; }
        public string ProviderConnectionPointID { get; set; }
        public string ConsumerID { get; set; }
        public string ConsumerConnectionPointID { get; set; }
        public SharePointWebPart Provider { get; internal set; }
        public ProviderConnectionPoint ProviderConnectionPoint { get; internal set; }
        public SharePointWebPart Consumer { get; internal set; }
        public ConsumerConnectionPoint ConsumerConnectionPoint { get; internal set; }
    }

    public class WebPartManager : Control
    {
        internal readonly List<WebPartConnection> connections = new List<WebPartConnection>();

        public static WebPartManager GetCurrentWebPartManager(Page page)
        {
            if (page == null) throw new ArgumentNullException(nameof(page));
            return page.Items[typeof(WebPartManager)] as WebPartManager;
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // Writes itself into Page.Items without checking for a manager already there, so a
            // second one replaces the first; ASP.NET's manager throws InvalidOperationException
            // when a page holds two.
            Page.Items[typeof(WebPartManager)] = this;
            Page.LoadComplete += (sender, args) =>
            {
                // a consumer that fails shows the error in its place, and the rest of the page still works
                foreach (WebPartConnection c in connections)
                    try { c.ConsumerConnectionPoint.SetObject(c.Consumer, c.ProviderConnectionPoint.GetObject(c.Provider)); }
                    catch (TargetInvocationException ex) { c.Consumer.ConnectErrorMessage = ex.InnerException.Message; }
            };
        }

        /// <summary>
        /// Built anew on each read by walking the page's control tree, without looking inside a web
        /// part, where ASP.NET's manager lists the parts added through its zones.
        /// </summary>
        public WebPartCollection WebParts => new WebPartCollection(WebPartsUnder(Page));

        static IEnumerable<SharePointWebPart> WebPartsUnder(Control control)
            => control.Controls.Cast<Control>().SelectMany(c => c is SharePointWebPart part ? new[] { part } : WebPartsUnder(c));

        public virtual ProviderConnectionPointCollection GetProviderConnectionPoints(SharePointWebPart webPart)
            => new ProviderConnectionPointCollection(
                from m in webPart.GetType().GetMethods()
                let a = (ConnectionProviderAttribute)Attribute.GetCustomAttribute(m, typeof(ConnectionProviderAttribute))
                where a != null && m.GetParameters().Length == 0
                select new MethodProviderConnectionPoint(m, a));

        public virtual ConsumerConnectionPointCollection GetConsumerConnectionPoints(SharePointWebPart webPart)
            => new ConsumerConnectionPointCollection(
                from m in webPart.GetType().GetMethods()
                let a = (ConnectionConsumerAttribute)Attribute.GetCustomAttribute(m, typeof(ConnectionConsumerAttribute))
                where a != null && m.GetParameters().Length == 1
                select new MethodConsumerConnectionPoint(m, a));

        /// <summary>Two different parts whose interfaces fit, each point free unless it allows several connections.</summary>
        public virtual bool CanConnectWebParts(SharePointWebPart provider, ProviderConnectionPoint providerConnectionPoint,
            SharePointWebPart consumer, ConsumerConnectionPoint consumerConnectionPoint)
        {
            if (provider == null || providerConnectionPoint == null || consumer == null || consumerConnectionPoint == null)
                throw new ArgumentNullException(provider == null ? nameof(provider) : consumer == null ? nameof(consumer) : "connectionPoint");
            // Unlike ASP.NET's check, neither point is asked whether it is enabled (GetEnabled),
            // so a disabled point still connects here.
            return provider != consumer
                && consumerConnectionPoint.InterfaceType.IsAssignableFrom(providerConnectionPoint.InterfaceType)
                && (providerConnectionPoint.AllowsMultipleConnections
                    || !connections.Any(c => c.Provider == provider && c.ProviderConnectionPoint.ID == providerConnectionPoint.ID))
                && (consumerConnectionPoint.AllowsMultipleConnections
                    || !connections.Any(c => c.Consumer == consumer && c.ConsumerConnectionPoint.ID == consumerConnectionPoint.ID));
        }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    public class SPWebPartConnection : WebPartConnection
    {
    }

    /// <summary>
    /// The web part manager. Before the Load phase it sets each web part's stored shared properties
    /// (saved by the tool pane's Apply, per page and web part ID, but for values equal to their
    /// default) and connects the parts the page's SPWebPartConnections name; it opens the tool pane
    /// for ToolPaneView=2, on the web part named by MSOTlPn_SelectedWpId (else the first).
    /// </summary>
    [ParseChildren(true)]
    public class SPWebPartManager : WebPartManager
    {
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public List<SPWebPartConnection> SPWebPartConnections { get; } = new List<SPWebPartConnection>();

        static IEnumerable<PropertyDescriptor> Stored(WebPart part) => TypeDescriptor.GetProperties(part).Cast<PropertyDescriptor>()
            .Where(p => p.Attributes[typeof(WebPartStorageAttribute)] != null);

        string Key(WebPart part) => Page.Request.Path + "#" + part.ID;

        /// <summary>As SharePoint's serializer, it leaves out a value equal to the property's [DefaultValue].</summary>
        internal void SaveProperties(WebPart part) => SPContext.Current.Web.SaveWebPartProperties(Key(part),
            Stored(part).Where(p => p.ShouldSerializeValue(part)).ToDictionary(p => p.Name, p => p.Converter.ConvertToInvariantString(p.GetValue(part))));

        public SPWebPartConnection SPConnectWebParts(WebPart provider, ProviderConnectionPoint providerConnectionPoint,
            WebPart consumer, ConsumerConnectionPoint consumerConnectionPoint)
        {
            if (!CanConnectWebParts(provider, providerConnectionPoint, consumer, consumerConnectionPoint))
                throw new InvalidOperationException("The web parts " + provider.ID + " and " + consumer.ID + " can't be connected.");
            // Only the object references are filled in: ID, ProviderID, ConsumerID and the two
            // point ID properties stay null, where ASP.NET's ConnectWebParts gives each new
            // connection an ID.
            var connection = new SPWebPartConnection
            {
                Provider = provider, ProviderConnectionPoint = providerConnectionPoint,
                Consumer = consumer, ConsumerConnectionPoint = consumerConnectionPoint
            };
            connections.Add(connection);
            return connection;
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Page.InitComplete += (sender, args) =>
            {
                var parts = WebParts.Cast<WebPart>().ToList();
                foreach (WebPart part in parts)
                    if (SPContext.Current.Web.webPartProperties.TryGetValue(Key(part), out var values))
                        foreach (PropertyDescriptor p in Stored(part).Where(p => values.ContainsKey(p.Name)))
                            p.SetValue(part, p.Converter.ConvertFromInvariantString(values[p.Name]));
                foreach (SPWebPartConnection c in SPWebPartConnections)
                {
                    WebPart provider = parts.First(p => p.ID == c.ProviderID), consumer = parts.First(p => p.ID == c.ConsumerID);
                    SPConnectWebParts(provider, GetProviderConnectionPoints(provider)[c.ProviderConnectionPointID],
                        consumer, GetConsumerConnectionPoints(consumer)[c.ConsumerConnectionPointID]);
                }
                if (Page.Request.QueryString["ToolPaneView"] != "2") return;
                WebPart selected = parts.FirstOrDefault(p => p.ID == Page.Request[ToolPane.SelectedWebPartKey]) ?? parts.FirstOrDefault();
                if (selected != null) Controls.Add(new ToolPane(selected) { ID = "ToolPane" });
            };
        }
    }
}
