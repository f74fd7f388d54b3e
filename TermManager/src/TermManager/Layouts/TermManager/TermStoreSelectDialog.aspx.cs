/*
 * Fills a term picker dialog for one managed metadata field. Page_Load finds the field named by
 * "field" in the root web, or else in the list at currentListUrl, and stops with an exception
 * unless it is a TaxonomyField. The field's term set ID, anchor ID and multiple-value flag go into
 * hidden fields. Every term store is listed in tss_termstore, and only the stores that hold the
 * term set are enabled. Items from the "terms" request value prefill tss_basket. The PreRender
 * handler registers the scripts and style sheets.
 */
namespace TermManager.Layouts.TermManager {
  using System;
  using System.Web.UI.WebControls;
  using Label = System.Web.UI.WebControls.Label;
  using Microsoft.SharePoint;
  using Microsoft.SharePoint.WebControls;
  using Microsoft.SharePoint.Taxonomy;

  public class TermStoreSelectDialog : LayoutsPageBase {
    protected Label tss_termstore_label;
    protected DropDownList tss_termstore;
    protected Label tss_search_label;

    protected HiddenField tss_termstoreguid;
    protected HiddenField tss_selectedtermset;
    protected HiddenField tss_selectedterm;
    protected HiddenField tss_allowMultiple;

    protected ListBox tss_basket;
    protected Button tss_dialog_ok_button;
    protected Button tss_dialog_cancel_button;

    public TermStoreSelectDialog(): base() {
      PreRender += new EventHandler(this.WebPart_ClientScript_PreRender);
    }

    protected override void InitializeCulture(){
            String selectedLanguage = new System.Globalization.CultureInfo((int)Microsoft.SharePoint.SPContext.Current.Web.Language).Name;
            this.UICulture = selectedLanguage;
            this.Culture = selectedLanguage;
        }

    protected void Page_Load(object sender, EventArgs e) {
      string field = Page.Request["field"];
      SPField spField = null;
      // The root web is searched first, so a site column shadows a list field of the same name.
      if (field != null && SPContext.Current.Site.RootWeb.Fields.ContainsField(field)) {
        spField = SPContext.Current.Site.RootWeb.Fields.GetField(field);
      } else {
        string listUrl = Page.Request["currentListUrl"];
        SPList list = SPContext.Current.Web.GetList(listUrl);
        spField = list.Fields.GetField(field);
      }

      if (spField == null || !(spField is TaxonomyField)) {
        throw new Exception("Internal error. '" + field + "' is no TaxonomyField.");
      }

      TaxonomyField taxonomyField = (TaxonomyField)spField;

      Guid anchorId = taxonomyField.AnchorId;
      Guid termSetId = taxonomyField.TermSetId;
      // bool.ToString writes "True" or "False".
      tss_allowMultiple.Value = taxonomyField.AllowMultipleValues.ToString();


      tss_selectedtermset.Value = termSetId.ToString();
      tss_selectedterm.Value = anchorId.ToString();

      TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
      foreach (TermStore ts in session.TermStores) {
        TermSet set = ts.GetTermSet(termSetId);
        // The third argument sets Enabled, not Selected: stores that lack the term set appear
        // disabled.
        tss_termstore.Items.Add(new ListItem(ts.Name, ts.Id.ToString(), set != null));
        if (set != null) {
          // If several stores hold the term set, the last one in session order wins.
          tss_termstoreguid.Value = ts.Id.ToString();
        }
      }


      // The expected format is "name|id;name|id". For example, "Oslo|a1; Rome|b2" gives two items:
      // text "Oslo" with value "a1", and "Rome" with "b2". Each pair must contain a '|', or
      // pairsplit[1] throws IndexOutOfRangeException.
      string terms = Page.Request["terms"];
      if (terms != null && terms != "") {
        string[] termssplit = terms.Split(';');
        foreach (string pair in termssplit) {
          string[] pairsplit = pair.Trim().Split('|');
          tss_basket.Items.Add(new ListItem(pairsplit[0], pairsplit[1]));
        }
      }
      

    }

    private void WebPart_ClientScript_PreRender(object sender, EventArgs e) {
      this.Page.ClientScript.RegisterClientScriptInclude("jquery-ui.custom", @"/~/_layouts/15/TermManager/Scripts/dynatree/jquery-ui.custom.js");
      this.Page.ClientScript.RegisterClientScriptInclude("jquery.cookie", @"/~/_layouts/15/TermManager/Scripts/dynatree/jquery.cookie.js");
      this.Page.ClientScript.RegisterClientScriptInclude("jquery.dynatree", @"/~/_layouts/15/TermManager/Scripts/dynatree/jquery.dynatree.js");
      this.Page.ClientScript.RegisterClientScriptInclude("jquery.dynatree_init", @"/~/_layouts/15/TermManager/Scripts/termtreeview_webpart.js");
      // The includes match the parent/child dialog except this last script.
      this.Page.ClientScript.RegisterClientScriptInclude("use_mmd_property", @"/~/_layouts/15/TermManager/Scripts/use_mmd_property.js");

      string url = SPContext.Current.Site.Url;    
      CssRegistration.Register(url + "/_layouts/15/TermManager/Scripts/dynatree/ui.dynatree.css");
      CssRegistration.Register(url + "/_layouts/15/TermManager/Scripts/dynatree/jquery-ui-autocomplete.css");
      CssRegistration.Register(url + "/_layouts/15/TermManager/Css/tm_mmd.css");
    }

  }
}
