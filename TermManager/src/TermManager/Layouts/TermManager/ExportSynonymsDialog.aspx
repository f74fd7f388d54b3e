<%@ Page Language="C#" Inherits="TermManager.Layouts.TermManager.ExportSynonymsDialog" MasterPageFile="~/_layouts/15/application.master" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Export synonyms</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
  <asp:Label ID="error_label" runat="server" />
  <table>
    <tr><td>Term store</td><td><asp:DropDownList ID="ts_dialog_termstore_name" runat="server" /></td></tr>
    <tr><td>Group</td><td><asp:DropDownList ID="ts_dialog_group_name" runat="server" /></td></tr>
    <tr><td>Search service</td><td><asp:DropDownList ID="ts_dialog_search_proxies" runat="server" /></td></tr>
  </table>
  <table>
    <tr>
      <td>Term sets<br /><asp:ListBox ID="ts_dialog_termsets_name" runat="server" SelectionMode="Multiple" Rows="10" /></td>
      <td><asp:Button ID="tss_addtermset" runat="server" Text="Add" /><br /><asp:Button ID="tss_removetermset" runat="server" Text="Remove" /></td>
      <td>Linked term sets<br /><asp:ListBox ID="tss_basket" runat="server" SelectionMode="Multiple" Rows="10" /></td>
    </tr>
  </table>
  <asp:Button ID="tss_downloadsynonyms" runat="server" Text="Download synonyms" />
  <asp:Button ID="tss_importsynonyms" runat="server" Text="Import into search service" />
  <asp:Label ID="tss_importsynonyms_status" runat="server" />
</asp:Content>
