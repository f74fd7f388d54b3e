<%@ Page Language="C#" Inherits="TermManager.Layouts.TermManager.TermTreeBrowserForSite" MasterPageFile="~/_layouts/15/application.master" %>
<%@ Register TagPrefix="WebPartPages" Namespace="Microsoft.SharePoint.WebPartPages" Assembly="Microsoft.SharePoint.Web" %>
<%@ Register TagPrefix="TermTreeView" Namespace="TermManager.TermTreeView" Assembly="TermManager" %>
<%@ Register TagPrefix="TermDetailsView" Namespace="TermManager.TermDetailsView" Assembly="TermManager" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Term tree browser</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
  <WebPartPages:SPWebPartManager ID="m" runat="server" />
  <table>
    <tr>
      <td valign="top">
        <WebPartPages:WebPartZone ID="CenterLeftColumn" runat="server">
          <ZoneTemplate><TermTreeView:TermTreeView ID="TermTreeViewUserControl" DoPostbackOnSelect="true" runat="server" /></ZoneTemplate>
        </WebPartPages:WebPartZone>
      </td>
      <td valign="top">
        <WebPartPages:WebPartZone ID="CenterRightColumn" runat="server">
          <ZoneTemplate><TermDetailsView:TermDetailsView ID="TermDetailsView" runat="server" /></ZoneTemplate>
        </WebPartPages:WebPartZone>
      </td>
    </tr>
  </table>
</asp:Content>
