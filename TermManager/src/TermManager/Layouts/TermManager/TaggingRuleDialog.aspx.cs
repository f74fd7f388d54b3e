/*
 * Shows the tagging rule of one taxonomy term in the dialog's tr_rule_content text box. Page_Load
 * reads termId and termStoreId from the request, picks the matching term store, looks the term up
 * there and passes it to TermTools.getTaggingRule.
 */
using Grasp.ServiceLibrary.Data;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace TermManager.Layouts.TermManager
{
    public partial class TaggingRuleDialog : Microsoft.SharePoint.WebControls.LayoutsPageBase
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            string termId = Page.Request["termId"];
            string termStoreId = Page.Request["termStoreId"];

            TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
            Guid termStoreGuid;
            try
            {
                termStoreGuid = new Guid(termStoreId);
            }
            catch (Exception)
            {
                termStoreGuid = session.TermStores[0].Id;
            }

            foreach (TermStore termStore in session.TermStores)
            {
                // Guid.Empty matches whichever store the loop reaches first.
                if (termStore.Id == termStoreGuid || termStoreGuid == Guid.Empty)
                {
                    Term term = termStore.GetTerm(new Guid(termId));
                    string taggingRule = TermTools.getTaggingRule(term);
                    tr_rule_content.Text = taggingRule;
                    // Stops at the first matching store, so the text box is set at most once.
                    break;
                }
            }
        }
    }
}
