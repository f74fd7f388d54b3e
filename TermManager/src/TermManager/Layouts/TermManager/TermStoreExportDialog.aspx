<%@ Page Language="C#" Inherits="TermManager.Layouts.TermManager.TermStoreExportDialog" MasterPageFile="~/_layouts/15/application.master" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Export terms</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
  <asp:Label ID="error_label" runat="server" />
  <table>
    <tr><td>Term store</td><td><asp:DropDownList ID="ts_dialog_termstore_name" runat="server" /></td></tr>
    <tr><td>Group</td><td><asp:DropDownList ID="ts_dialog_group_name" runat="server" /></td></tr>
    <tr><td>Term set</td><td><asp:DropDownList ID="ts_dialog_termset_name" runat="server" /></td></tr>
    <tr><td>Format</td><td><asp:DropDownList ID="ts_dialog_format" runat="server" /></td></tr>
    <tr><td>URI prefix</td><td><asp:TextBox ID="ts_dialog_uriprefix" runat="server" /></td></tr>
  </table>
  <asp:Button ID="ts_dialog_export_submitbutton" runat="server" Text="Export" />
</asp:Content>
