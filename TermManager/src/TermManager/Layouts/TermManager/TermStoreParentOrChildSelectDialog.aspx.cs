/*
 * Fills a SharePoint layouts dialog that lists the terms linked to one term as its parents, its
 * children or its related terms. Page_Load reads termId, termStoreId and editType from the request
 * and resolves the term store, using the session's first store when no store has that ID. It shows
 * the store, group and term set names and puts the store, term set and term IDs into hidden
 * fields. editType picks one of the three set methods, and that method fills tss_basket with
 * name/ID items. The PreRender handler, hooked in the constructor, registers the scripts and style
 * sheets.
 */
namespace TermManager.Layouts.TermManager {
  using System;
  using System.Web.UI.WebControls;
  using Label = System.Web.UI.WebControls.Label;
  using Microsoft.SharePoint;
  using Microsoft.SharePoint.WebControls;
  using Microsoft.SharePoint.Taxonomy;

  using System.Linq;

  using Grasp.ServiceLibrary.Data;

  public class TermStoreParentOrChildSelectDialog : LayoutsPageBase {
    protected Label tdv_termstore_label_content;
    protected Label tdv_group_label_content;
    protected Label tdv_termset_label_content;

    protected HiddenField tss_termstoreguid;
    protected HiddenField tss_selectedtermset;
    protected HiddenField tss_selectedterm;

    protected ListBox tss_basket;
    protected Button tss_dialog_ok_button;
    protected Button tss_dialog_cancel_button;

    public TermStoreParentOrChildSelectDialog(): base() {
      // Hooking the handler here attaches it before any page event runs, so the includes are
      // registered on every request, postbacks too.
      PreRender += new EventHandler(this.WebPart_ClientScript_PreRender);
    }

    protected override void InitializeCulture(){
            // The web's Language is an LCID; for example 1031 becomes the culture name "de-DE",
            // and both the UI culture and the formatting culture follow the web rather than the
            // browser.
            String selectedLanguage = new System.Globalization.CultureInfo((int)Microsoft.SharePoint.SPContext.Current.Web.Language).Name;
            this.UICulture = selectedLanguage;
            this.Culture = selectedLanguage;
        }

    protected void Page_Load(object sender, EventArgs e) {
      string termId = Page.Request["termId"];
      string termStoreId = Page.Request["termStoreId"];
      string editType = Page.Request["editType"];
            
      TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
      // termStoreId must be a GUID string, because new Guid throws on null or malformed text. A
      // well-formed ID that matches no store gives null here.
      TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.Equals(new Guid(termStoreId)));
            
      if (termStore == null) {
        termStore = session.TermStores[0];
      }

      tdv_termstore_label_content.Text = termStore.Name;
      tss_termstoreguid.Value = termStore.Id.ToString();

      // When the store has no term with this ID, GetTerm returns null: the group and term set
      // labels and the two term hidden fields stay unset, and the basket stays empty.
      Term term = termStore.GetTerm(new Guid(termId));
      if (term != null) {
        tdv_group_label_content.Text = term.TermSet.Group.Name;
        tdv_termset_label_content.Text = term.TermSet.Name;
        tss_selectedtermset.Value = term.TermSet.Id.ToString();
        // This keeps the request string exactly as passed, not term.Id formatted again, so braces
        // or upper case survive.
        tss_selectedterm.Value = termId;

        // The match is exact and case-sensitive; any other value leaves the basket empty.
        if (editType == "parents") {
          setParents(termStore, term);
        }
        else if (editType == "children") {
          setChildren(termStore, term);
        }
        else if (editType == "related") {
          setRelated(termStore, term);
        }
        
      }

    }

    private void setRelated(TermStore ts, Term t) {
      // Each related ID arrives as a string and is parsed with new Guid. IDs with no term in this
      // store are skipped without error.
      if (TermTools.hasRelatedTerms(t)) {
        var guids = TermTools.getRelatedGUIDs(t);

        foreach (var guid in guids) {
            
            var rTerm = ts.GetTerm(new Guid(guid));
            if (rTerm != null) tss_basket.Items.Add(new ListItem(rTerm.Name, rTerm.Id.ToString()));
        }
      }
    }

    private void setChildren(TermStore ts, Term t) {
      // The taxonomy's direct child terms come first, then the additional children listed by
      // TermTools. Nothing checks for duplicates, so an ID found in both places is listed twice.
      foreach (Term term in t.Terms) {
          tss_basket.Items.Add(new ListItem(term.Name, term.Id.ToString()));
      }


      if (TermTools.hasAdditionalChilds(t)) {
        var guids = TermTools.getChildGUIDs(t);

        foreach (var guid in guids) {
            
            var rTerm = ts.GetTerm(new Guid(guid));
            if (rTerm != null) tss_basket.Items.Add(new ListItem(rTerm.Name, rTerm.Id.ToString()));
        }
      }
    }


    private void setParents(TermStore ts, Term t) {
      // A term at the top of its term set has no Parent. In that case only the additional parents,
      // if any, are listed.
      if (t.Parent != null) {
        tss_basket.Items.Add(new ListItem(t.Parent.Name, t.Parent.Id.ToString()));
      }
            

      if (TermTools.hasAdditionalParents(t)) {
        var guids = TermTools.getParentGUIDs(t);

        foreach (var guid in guids) {
            
            var rTerm = ts.GetTerm(new Guid(guid));
            if (rTerm != null) tss_basket.Items.Add(new ListItem(rTerm.Name, rTerm.Id.ToString()));
        }
      }
    }



    private void WebPart_ClientScript_PreRender(object sender, EventArgs e) {
      this.Page.ClientScript.RegisterClientScriptInclude("jquery-ui.custom", @"/~/_layouts/15/TermManager/Scripts/dynatree/jquery-ui.custom.js");
      this.Page.ClientScript.RegisterClientScriptInclude("jquery.cookie", @"/~/_layouts/15/TermManager/Scripts/dynatree/jquery.cookie.js");
      this.Page.ClientScript.RegisterClientScriptInclude("jquery.dynatree", @"/~/_layouts/15/TermManager/Scripts/dynatree/jquery.dynatree.js");
      this.Page.ClientScript.RegisterClientScriptInclude("jquery.dynatree_init", @"/~/_layouts/15/TermManager/Scripts/termtreeview_webpart.js");
      this.Page.ClientScript.RegisterClientScriptInclude("select_terms_dialog_ca", @"/~/_layouts/15/TermManager/Scripts/select_terms_dialog_ca.js");

      // Script paths are fixed "/~/_layouts/15" strings, while the style sheet paths are built
      // from the current site collection's URL.
      string url = SPContext.Current.Site.Url;
      CssRegistration.Register(url + "/_layouts/15/TermManager/Scripts/dynatree/ui.dynatree.css");
      CssRegistration.Register(url + "/_layouts/15/TermManager/Scripts/dynatree/jquery-ui-autocomplete.css");
      CssRegistration.Register(url + "/_layouts/15/TermManager/Css/tm_mmd.css");
    }

  }
}
