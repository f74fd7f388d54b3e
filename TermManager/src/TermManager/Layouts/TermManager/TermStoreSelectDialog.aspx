<%@ Page Language="C#" Inherits="TermManager.Layouts.TermManager.TermStoreSelectDialog" MasterPageFile="~/_layouts/15/application.master" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Select terms</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
  <asp:Label ID="tss_termstore_label" runat="server" Text="Term store" />
  <asp:DropDownList ID="tss_termstore" runat="server" /><br />
  <asp:Label ID="tss_search_label" runat="server" Text="Search" /><br />
  <asp:HiddenField ID="tss_termstoreguid" runat="server" />
  <asp:HiddenField ID="tss_selectedtermset" runat="server" />
  <asp:HiddenField ID="tss_selectedterm" runat="server" />
  <asp:HiddenField ID="tss_allowMultiple" runat="server" />
  Selected terms<br />
  <asp:ListBox ID="tss_basket" runat="server" SelectionMode="Multiple" Rows="10" /><br />
  <asp:Button ID="tss_dialog_ok_button" runat="server" Text="OK" />
  <asp:Button ID="tss_dialog_cancel_button" runat="server" Text="Cancel" />
</asp:Content>
