/*
 * Hosts the term tree web part and the term details web part in a layouts page. Page_Load passes
 * the termstore, group, termset and term query values to the tree, turns on its search mode and
 * blanks both titles. It then connects the tree's provider point to the details view's consumer
 * point by name. The casts rely on the tree being the manager's first web part and the details
 * view its second.
 */
namespace TermManager.Layouts.TermManager {
  using System;
  using System.Web.UI.WebControls;
  using global::TermManager.TermTreeView;
  using Microsoft.SharePoint.WebControls;
  using Microsoft.SharePoint.WebPartPages;
  using global::TermManager.TermDetailsView;

  public class TermTreeBrowserForSite : LayoutsPageBase {
    protected WebPartZone CenterLeftColumn;
    protected TermTreeView TermTreeViewUserControl;
    protected WebPartZone CenterRightColumn;
    protected TermDetailsView TermDetailsView;

    protected void Page_Load(object sender, EventArgs e) {
        string store = Page.Request.QueryString["termstore"];
        string group = Page.Request.QueryString["group"];
        string termset = Page.Request.QueryString["termset"];
        string term = Page.Request.QueryString["term"];
        
        SPWebPartManager manager = (SPWebPartManager) System.Web.UI.WebControls.WebParts.WebPartManager.GetCurrentWebPartManager(this.Page);
        TermTreeView ttv = (TermTreeView)manager.WebParts[0];
        // An empty or missing value becomes Guid.Empty's string. Otherwise new Guid normalises the
        // value, so "{ABCD...}" comes out lower-case without braces. Text that is not a GUID
        // throws FormatException.
        ttv.TermStore = (store == "" || store == null) ? Guid.Empty.ToString() : new Guid(store).ToString();
        ttv.Group = (group == "" || group == null) ? Guid.Empty.ToString() : new Guid(group).ToString();
        ttv.TermSet = (termset == "" || termset == null) ? Guid.Empty.ToString() : new Guid(termset).ToString();	
        
        // Unlike the three IDs above, the term value is not parsed and goes through as given.
        ttv.Term = term ?? "";	
        ttv.SearchMode = true;
        ttv.Title = " ";
        ttv.DialogCSS = " { \"overflow-y\": \"auto\" } ";

        TermDetailsView tdv = (TermDetailsView) manager.WebParts[1];
        tdv.Title = "  ";

        System.Web.UI.WebControls.WebParts.ProviderConnectionPoint provider = manager.GetProviderConnectionPoints(ttv)["grasp_termtreeview_webpart_provider"];
        System.Web.UI.WebControls.WebParts.ConsumerConnectionPoint consumer = manager.GetConsumerConnectionPoints(tdv)["grasp_termtreeview_webpart_consumer"];
        
        // When the points are missing or incompatible, the parts simply stay unconnected and no
        // error is raised.
        if (manager.CanConnectWebParts(ttv, provider, tdv, consumer)) {
          manager.SPConnectWebParts(ttv, provider, tdv, consumer);
        }





    }
  }
}
