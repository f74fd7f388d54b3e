<%@ Control Language="C#" Inherits="TermManager.TermDetailsView.TermDetailsViewUserControl" %>
<asp:Label ID="tdv_error_label" runat="server" />
<table class="grasp_tdv_table">
  <tr><td>Language</td><td><asp:DropDownList ID="tdv_language_selector" runat="server" AutoPostBack="true" /></td></tr>
  <tr><td>Term store</td><td><asp:Label ID="tdv_termstore_label_content" runat="server" /></td></tr>
  <tr><td>Group</td><td><asp:Label ID="tdv_group_label_content" runat="server" /></td></tr>
  <tr><td>Term set</td><td><asp:Label ID="tdv_termset_label_content" runat="server" /></td></tr>
  <tr><td><asp:Label ID="tdv_term__prefered_label" runat="server" Text="Preferred label" /></td><td><asp:TextBox ID="tdv_term__prefered_content" runat="server" ReadOnly="true" /></td></tr>
  <tr><td><asp:Label ID="tdv_alternative_labels_label" runat="server" Text="Other labels" /></td><td><asp:ListBox ID="tdv_alternative_labels_content" runat="server" /></td></tr>
  <tr><td><asp:Label ID="tdv_description_label" runat="server" Text="Description" /></td><td><asp:TextBox ID="tdv_description_content" runat="server" TextMode="MultiLine" ReadOnly="true" /></td></tr>
  <tr><td><asp:Label ID="tdv_parents_label" runat="server" Text="Parents" /></td><td><asp:ListBox ID="tdv_parents_content" runat="server" /></td></tr>
  <tr><td><asp:Label ID="tdv_children_label" runat="server" Text="Children" /></td><td><asp:ListBox ID="tdv_children_content" runat="server" /></td></tr>
  <tr><td><asp:Label ID="tdv_related_label" runat="server" Text="Related terms" /></td><td><asp:ListBox ID="tdv_related_content" runat="server" /></td></tr>
  <tr><td><asp:Label ID="tdv_custom_properties_label" runat="server" Text="Custom properties" /></td><td><asp:Table ID="tdv_custom_properties_content" runat="server" /></td></tr>
</table>
