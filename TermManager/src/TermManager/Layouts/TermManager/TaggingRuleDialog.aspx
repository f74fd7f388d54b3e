<%@ Page Language="C#" Inherits="TermManager.Layouts.TermManager.TaggingRuleDialog" MasterPageFile="~/_layouts/15/application.master" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Tagging rule</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
  <asp:Label ID="tr_heading" runat="server" Text="Tagging rule" /><br />
  <asp:TextBox ID="tr_rule_content" runat="server" TextMode="MultiLine" Rows="10" Columns="60" /><br />
  <asp:Button ID="tss_dialog_ok_button" runat="server" Text="OK" />
  <asp:Button ID="tss_dialog_cancel_button" runat="server" Text="Cancel" />
</asp:Content>
