<%@ Page Language="C#" Inherits="TermManager.Layouts.TermManager.TermStoreImportDialogFromFile" MasterPageFile="~/_layouts/15/application.master" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Import terms from a file</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
  <table>
    <tr><td><asp:Label ID="Label4" runat="server" Text="File" /></td><td><asp:FileUpload ID="FileUpload" runat="server" /></td></tr>
    <tr><td><asp:Label ID="Label3" runat="server" Text="Term store" /></td><td><asp:DropDownList ID="ts_dialog_termstore_name" runat="server" /></td></tr>
    <tr><td><asp:Label ID="Label2" runat="server" Text="Group" /></td><td><asp:DropDownList ID="ts_dialog_termstore_group" runat="server" /></td></tr>
  </table>
  <asp:CheckBox ID="ts_dialog_ignoreconstraints" runat="server" Text="Ignore constraints" /><br />
  <asp:CheckBox ID="ts_dialog_moveTerms" runat="server" Text="Move terms" /><br />
  <asp:CheckBox ID="ts_dialog_deleteObsoleteTerms" runat="server" Text="Delete obsolete terms" /><br />
  <asp:CheckBox ID="ts_dialog_deleteManuallyCreatedTerms" runat="server" Text="Delete manually created terms" /><br />
  <asp:CheckBox ID="ts_dialog_deleteObsoleteLabels" runat="server" Text="Delete obsolete labels" /><br />
  <asp:HiddenField ID="TermstoreId" runat="server" />
  <asp:HiddenField ID="GroupId" runat="server" />
  <asp:Button ID="UploadButton" runat="server" Text="Upload and import" /><br />
  <asp:Label ID="Message" runat="server" />
</asp:Content>
