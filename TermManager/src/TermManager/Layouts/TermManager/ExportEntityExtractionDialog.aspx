<%@ Page Language="C#" Inherits="TermManager.Layouts.TermManager.ExportEntityExtractionDialog" MasterPageFile="~/_layouts/15/application.master" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Export entity extraction dictionary</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
  <asp:Label ID="error_label" runat="server" />
  <table>
    <tr><td><asp:Literal ID="Literal4" runat="server" Text="Term store" /></td><td><asp:DropDownList ID="ts_dialog_termstore_name" runat="server" /></td></tr>
    <tr><td><asp:Literal ID="Literal3" runat="server" Text="Group" /></td><td><asp:DropDownList ID="ts_dialog_group_name" runat="server" /></td></tr>
    <tr><td><asp:Literal ID="Literal1" runat="server" Text="Dictionary type" /></td><td><asp:DropDownList ID="ts_dialog_dictionary_types" runat="server" /></td></tr>
    <tr><td><asp:Literal ID="Literal2" runat="server" Text="Search service" /></td><td><asp:DropDownList ID="ts_dialog_search_proxies" runat="server" /></td></tr>
    <tr><td><asp:Literal ID="Literal6" runat="server" Text="Language" /></td><td><asp:DropDownList ID="ts_dialog_language" runat="server" /></td></tr>
  </table>
  <table>
    <tr>
      <td>Term sets<br /><asp:ListBox ID="ts_dialog_termsets_name" runat="server" SelectionMode="Multiple" Rows="10" /></td>
      <td><asp:Button ID="tss_addtermset" runat="server" Text="Add" /><br /><asp:Button ID="tss_removetermset" runat="server" Text="Remove" /></td>
      <td>Linked term sets<br /><asp:ListBox ID="tss_basket" runat="server" SelectionMode="Multiple" Rows="10" /></td>
    </tr>
  </table>
  <asp:Button ID="tss_download_dictionary" runat="server" Text="Download dictionary" />
  <asp:Button ID="tss_import_dictionary" runat="server" Text="Import into search service" Enabled="false" />
  <asp:Label ID="tss_import_dictionary_status" runat="server" Text="(importing a dictionary is not supported)" />
</asp:Content>
