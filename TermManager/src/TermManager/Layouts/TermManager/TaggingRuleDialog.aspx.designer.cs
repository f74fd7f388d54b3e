namespace TermManager.Layouts.TermManager
{
    public partial class TaggingRuleDialog
    {
        protected global::System.Web.UI.WebControls.Label tr_heading;

        protected global::System.Web.UI.WebControls.TextBox tr_rule_content;

        protected global::System.Web.UI.WebControls.Button tss_dialog_ok_button;

        protected global::System.Web.UI.WebControls.Button tss_dialog_cancel_button;
    }
}
