<%@ Page Language="C#" Inherits="TermManager.Layouts.TermManager.TermStoreImportDialog" MasterPageFile="~/_layouts/15/application.master" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Import terms</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
  <asp:Label ID="error_label" runat="server" />
  <table>
    <tr><td><asp:Label ID="Label3" runat="server" Text="Term store" /></td><td><asp:DropDownList ID="ts_dialog_termstore_name" runat="server" /></td></tr>
    <tr><td><asp:Label ID="Label2" runat="server" Text="Group" /></td><td><asp:DropDownList ID="ts_dialog_termstore_group" runat="server" /></td></tr>
    <tr><td><asp:Label ID="Label1" runat="server" Text="New group name" /></td><td><asp:TextBox ID="ts_dialog_group_name" runat="server" /></td></tr>
  </table>
  <asp:CheckBox ID="ts_dialog_ignoreconstraints" runat="server" Text="Ignore constraints" /><br />
  <asp:CheckBox ID="ts_dialog_moveTerms" runat="server" Text="Move terms" /><br />
  <asp:CheckBox ID="ts_dialog_deleteObsoleteTerms" runat="server" Text="Delete obsolete terms" /><br />
  <asp:CheckBox ID="ts_dialog_deleteManuallyCreatedTerms" runat="server" Text="Delete manually created terms" /><br />
  <asp:CheckBox ID="ts_dialog_deleteObsoleteLabels" runat="server" Text="Delete obsolete labels" /><br />
  <asp:HiddenField ID="FileSize" runat="server" />
  <asp:Button ID="ts_dialog_import_submitbutton" runat="server" Text="Import" />
</asp:Content>
