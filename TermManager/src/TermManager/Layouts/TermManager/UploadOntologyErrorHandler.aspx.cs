/*
 * Shows the errorText request value on a SharePoint layouts page, or "unknown error" when that
 * value is missing or empty.
 */
namespace TermManager.Layouts.TermManager {
  using System;
  using System.Web;
  using System.Web.UI;
  using System.Web.UI.WebControls;
  using Microsoft.SharePoint;
  using Microsoft.SharePoint.WebControls;
  using Microsoft.SharePoint.WebPartPages;

  public class UploadOntologyErrorHandler : LayoutsPageBase {
    protected Label ErrorText;

    protected void Page_Load(object sender, EventArgs e) {
      if (Page.Request["errorText"] != null && Page.Request["errorText"] != "") {
        // Encoding keeps any markup in the request value from being rendered as HTML.
        ErrorText.Text = HttpUtility.HtmlEncode(Page.Request["errorText"]);
      } else {
        ErrorText.Text = "unknown error";
      }
    }
  }


}
