namespace TermManager.TermTreeView
{
    public partial class TermTreeViewUserControl
    {
        protected global::System.Web.UI.WebControls.Label grasp_term_tree_searchterm_label;
        protected global::System.Web.UI.WebControls.HiddenField grasp_term_tree_css;
        protected global::System.Web.UI.WebControls.HiddenField grasp_term_tree_search_mode;
        protected global::System.Web.UI.WebControls.HiddenField grasp_term_tree_dopostback;
        protected global::System.Web.UI.WebControls.HiddenField grasp_term_tree_termstore;
        protected global::System.Web.UI.WebControls.HiddenField grasp_term_tree_group;
        protected global::System.Web.UI.WebControls.HiddenField grasp_term_tree_termset;
        protected global::System.Web.UI.WebControls.HiddenField grasp_term_tree_term;
        protected global::System.Web.UI.WebControls.HiddenField grasp_term_tree_view_guid;
        protected global::System.Web.UI.WebControls.HiddenField grasp_term_tree_view_treejson;
        protected global::System.Web.UI.WebControls.Label grasp_term_tree_error_label;
    }
}
