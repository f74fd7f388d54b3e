<%@ Control Language="C#" Inherits="TermManager.TermTreeView.TermTreeViewUserControl" %>
<asp:Label ID="grasp_term_tree_searchterm_label" runat="server" />
<asp:HiddenField ID="grasp_term_tree_css" runat="server" />
<asp:HiddenField ID="grasp_term_tree_search_mode" runat="server" />
<asp:HiddenField ID="grasp_term_tree_dopostback" runat="server" />
<asp:HiddenField ID="grasp_term_tree_termstore" runat="server" />
<asp:HiddenField ID="grasp_term_tree_group" runat="server" />
<asp:HiddenField ID="grasp_term_tree_termset" runat="server" />
<asp:HiddenField ID="grasp_term_tree_term" runat="server" />
<asp:HiddenField ID="grasp_term_tree_view_guid" runat="server" />
<asp:HiddenField ID="grasp_term_tree_view_treejson" runat="server" />
<asp:Label ID="grasp_term_tree_error_label" runat="server" />
