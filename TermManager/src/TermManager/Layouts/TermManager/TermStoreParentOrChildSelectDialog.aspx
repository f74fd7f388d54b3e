<%@ Page Language="C#" Inherits="TermManager.Layouts.TermManager.TermStoreParentOrChildSelectDialog" MasterPageFile="~/_layouts/15/application.master" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Select terms</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
  <table>
    <tr><td>Term store</td><td><asp:Label ID="tdv_termstore_label_content" runat="server" /></td></tr>
    <tr><td>Group</td><td><asp:Label ID="tdv_group_label_content" runat="server" /></td></tr>
    <tr><td>Term set</td><td><asp:Label ID="tdv_termset_label_content" runat="server" /></td></tr>
  </table>
  <asp:HiddenField ID="tss_termstoreguid" runat="server" />
  <asp:HiddenField ID="tss_selectedtermset" runat="server" />
  <asp:HiddenField ID="tss_selectedterm" runat="server" />
  Selected terms<br />
  <asp:ListBox ID="tss_basket" runat="server" SelectionMode="Multiple" Rows="10" /><br />
  <asp:Button ID="tss_dialog_ok_button" runat="server" Text="OK" />
  <asp:Button ID="tss_dialog_cancel_button" runat="server" Text="Cancel" />
</asp:Content>
