<%@ Page Language="C#" MasterPageFile="~/_layouts/15/application.master" %>
<%@ Register TagPrefix="WebPartPages" Namespace="Microsoft.SharePoint.WebPartPages" Assembly="Microsoft.SharePoint.Web" %>
<%@ Register TagPrefix="WpNs0" Namespace="TermManager.TermTreeView" Assembly="TermManager" %>
<%@ Register TagPrefix="WpNs1" Namespace="TermManager.TermDetailsView" Assembly="TermManager" %>
<%-- Stand-in (not SharePoint): a site's web part page, as SharePoint keeps one that a user made in the browser:
     the two web parts in their zones and the connection between them. Their settings are kept by the tool pane. --%>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Term browser</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
  <WebPartPages:SPWebPartManager ID="m" runat="server">
    <SPWebPartConnections>
      <WebPartPages:SPWebPartConnection ID="c1" ProviderID="g_termtreeview" ProviderConnectionPointID="grasp_termtreeview_webpart_provider"
        ConsumerID="g_termdetailsview" ConsumerConnectionPointID="grasp_termtreeview_webpart_consumer" />
    </SPWebPartConnections>
  </WebPartPages:SPWebPartManager>
  <table>
    <tr>
      <td valign="top">
        <WebPartPages:WebPartZone ID="Left" runat="server">
          <ZoneTemplate><WpNs0:TermTreeView ID="g_termtreeview" Title="Term tree" runat="server" /></ZoneTemplate>
        </WebPartPages:WebPartZone>
      </td>
      <td valign="top">
        <WebPartPages:WebPartZone ID="Right" runat="server">
          <ZoneTemplate><WpNs1:TermDetailsView ID="g_termdetailsview" Title="Term details" runat="server" /></ZoneTemplate>
        </WebPartPages:WebPartZone>
      </td>
    </tr>
  </table>
</asp:Content>
