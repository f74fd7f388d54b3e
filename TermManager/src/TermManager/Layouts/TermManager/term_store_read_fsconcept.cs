extern alias rdf;
namespace TermManager.Layouts.TermManager {
  using System;
  using System.Web.UI;
  using System.Web.UI.WebControls;
  using Label = System.Web.UI.WebControls.Label;
  using global::TermManager.TermTreeView;
  using Microsoft.SharePoint;
  using Microsoft.SharePoint.WebControls;
  using Microsoft.SharePoint.WebPartPages;
  using Microsoft.SharePoint.Utilities;
  using Microsoft.SharePoint.Taxonomy;
  using global::TermManager.TermDetailsView;

  using System.Linq;

  using System.Reflection;
  using System.Web;


  using Grasp.ServiceLibrary.Tools;
  using Grasp.ServiceLibrary.Data;

  using System.IO;

  public class TermStoreImportDialogFromFile : LayoutsPageBase {
    protected Label Label4;
    protected FileUpload FileUpload;
    protected Label Label3;
    protected DropDownList ts_dialog_termstore_name;
    protected Label Label2;
    protected DropDownList ts_dialog_termstore_group;
    protected CheckBox ts_dialog_ignoreconstraints;
    protected CheckBox ts_dialog_moveTerms;
    protected CheckBox ts_dialog_deleteObsoleteTerms;
    protected CheckBox ts_dialog_deleteManuallyCreatedTerms;
    protected CheckBox ts_dialog_deleteObsoleteLabels;
    protected HiddenField TermstoreId;
    protected HiddenField GroupId;
    protected Button UploadButton;
    protected Label Message;

    public TermStoreImportDialogFromFile(): base() {
      PreRender += new EventHandler(this.WebPart_ClientScript_PreRender);
    }

    protected void Page_Load(object sender, EventArgs e) {
      TermstoreId.Value = Page.Request["termstoreId"];
      GroupId.Value = Page.Request["groupId"];
      UploadButton.Click+= new EventHandler(this.UploadButton_Click);

      //wenn ts nich gibt, erste
      Guid termStoreGuid = new Guid(TermstoreId.Value);
      if(termStoreGuid.ToString() == Guid.Empty.ToString()) {
        SPSite site = new SPSite(SPContext.Current.Site.ID, SPContext.Current.Site.Zone);
        var session = new TaxonomySession(site);
        termStoreGuid = session.TermStores.Select(x => x.Id).FirstOrDefault();
        TermstoreId.Value = termStoreGuid.ToString();
        site.Dispose();
      }
      
      if (!IsPostBack) {
        try {
        ts_dialog_termstore_group.Items.Clear();
        
        ts_dialog_termstore_name.AutoPostBack = true;
        ts_dialog_termstore_group.AutoPostBack = true;

        ts_dialog_termstore_name.Enabled = false;
        ts_dialog_termstore_group.Enabled = false;
  
          
        
        SPSecurity.RunWithElevatedPrivileges(delegate() {
          using (SPSite site = new SPSite(SPContext.Current.Site.ID, SPContext.Current.Site.Zone)) {
            var session = new TaxonomySession(site);

            if(session.TermStores.Count == 0) {
              Message.ForeColor = System.Drawing.Color.Red;
              Message.Text = "No termstore available. Please install Managed Metadata service.";
              ts_dialog_termstore_name.Visible = false;
              UploadButton.Enabled = false;
              return;
            }
            
            foreach (TermStore termstore in session.TermStores) {
              ts_dialog_termstore_name.Items.Add(new ListItem(termstore.Name, termstore.Id.ToString()));
    
              if (termstore.Id.ToString() == termStoreGuid.ToString()) {
                foreach (Group group in termstore.Groups) {
                  ts_dialog_termstore_group.Items.Add(new ListItem(group.Name, group.Id.ToString()));
                }
                ts_dialog_termstore_group.SelectedValue = GroupId.Value;
              }
            }

            ts_dialog_termstore_name.SelectedValue = TermstoreId.Value;
          }
        });
        } catch (UnauthorizedAccessException e2) {
          Message.ForeColor = System.Drawing.Color.Red;
          Message.Text = "You don't have access to the termstore. Please authorize accordingly.";
          ts_dialog_termstore_name.Visible = false;
          UploadButton.Enabled = false;
        }
      }
    }

    protected override void InitializeCulture(){
            String selectedLanguage = new System.Globalization.CultureInfo((int)Microsoft.SharePoint.SPContext.Current.Web.Language).Name;
            this.UICulture = selectedLanguage;
            this.Culture = selectedLanguage;
        }

    private void UploadButton_Click(object sender, EventArgs e) {
      string fileName = null;
      try {
        string tempDir = Path.GetTempPath();
        fileName = Path.GetTempFileName();

        FileUpload.SaveAs(fileName);
        string filename = FileUpload.FileName;

        bool isTbxFile = false;
        string extension = rdf::VDS.RDF.MimeTypesHelper.GetTrueFileExtension(filename).ToLower();
        if (extension.Equals(".tbx")) {
          isTbxFile = true;
        }
        else if (extension.Equals(".rdf") || extension.Equals(".rdfs") || extension.Equals(".skos") || extension.Equals(".owl") || extension.Equals(".nt") || extension.Equals(".n3") || extension.Equals(".trix") || extension.Equals(".trig") || extension.Equals(".ttl")) {
          isTbxFile = false;
        }
        else {
          //fallback, check for TBX in case extension is not a known mime-type or unsupported extension:
          isTbxFile = TBXImporter.isTBXformat(fileName);
        }

        bool ignoreConstraints = ts_dialog_ignoreconstraints.Checked;
        bool moveTerms = ts_dialog_moveTerms.Checked;
        bool deleteObsoleteTerms = ts_dialog_deleteObsoleteTerms.Checked;
        bool deleteManuallyCreatedTerms = ts_dialog_deleteManuallyCreatedTerms.Checked;
        bool deleteObsoleteLabels = ts_dialog_deleteObsoleteLabels.Checked;

        Logger.log("Importing terminology/taxonomy file into termstore...");
            

        if (isTbxFile) {
          TBXImporter importer = new TBXImporter(new Guid(TermstoreId.Value), new Guid(GroupId.Value));
          importer.updateTaxonomy(SPContext.Current.Site, fileName, ignoreConstraints, moveTerms, deleteObsoleteTerms, deleteManuallyCreatedTerms, deleteObsoleteLabels);
          if (importer.ErrorMessages.Count > 0) {
            string errorTxt = (importer.ErrorMessages.Count + " errors occured in total.<br />Please take a look in the log for details.");
            Message.ForeColor = System.Drawing.Color.Red;
            Message.Text = "Import failed: " + errorTxt;
            Logger.error("Failed, importing terminology/taxonomy: " + String.Join("\n", importer.ErrorMessages.ToArray()));
            return;
          }
        }
        else {
          SkosImporter importer = new SkosImporter(new Guid(TermstoreId.Value), new Guid(GroupId.Value));
          importer.updateTaxonomy(SPContext.Current.Site, fileName, ignoreConstraints, moveTerms, deleteObsoleteTerms, deleteManuallyCreatedTerms, deleteObsoleteLabels);
          if (importer.ErrorMessages.Count > 0) {
            string errorTxt = (importer.ErrorMessages.Count + " errors occured in total.<br />Please take a look in the log for details.");
            Message.ForeColor = System.Drawing.Color.Red;
            Message.Text = "Import failed: " + errorTxt;
            Logger.error("Failed, importing terminology/taxonomy: " + String.Join("\n", importer.ErrorMessages.ToArray()));
            return;
          }
        }


      }
      catch (System.IO.IOException ioe) {
        string msg = ioe.Message;
        Message.ForeColor = System.Drawing.Color.Red;
        Message.Text = "Import failed: " + msg + ". Possible cause: Missing write access to " + Path.GetTempPath();
        Logger.error("Failed, importing terminology/taxonomy.", ioe);
        return;
      }
      catch (Exception err) {
        string msg = err.Message;
        Message.ForeColor = System.Drawing.Color.Red;
        Message.Text = "Import failed: " + msg;
        Logger.error("Failed, importing terminology/taxonomy.", err);
        return;
      }
      finally {
        if (fileName != null) File.Delete(fileName);
      }

      Logger.log("Done, importing terminology/taxonomy.");
      Message.ForeColor = System.Drawing.Color.Green;
      Message.Text = "Import successful";
    }

    private void WebPart_ClientScript_PreRender(object sender, EventArgs e) {
      string script = @"<script type=""text/javascript"">
               
                // listener for file size
                $(function() { 
                    var term_load_dialog_IDs = {};
                    term_load_dialog_IDs.FileUpload = '#<%=ts_dialog_fileupload.ClientID %>';
                    $(term_load_dialog_IDs.FileUpload).change(function(e) { 
                          var size = 0;
                          if ($.browser.msie) {
                                    var myFSO = new ActiveXObject('Scripting.FileSystemObject');
                                    var filePath = $(e.target)[0].value;
                                    var theFile = myFSO.getFile(filePath);
                                    size = theFile.size;
                          } else {
                                    size = this.files[0].size;
                          }
                          if (size > 1024*200) { 
                            if (!confirm(TERMMANAGER.lang['grasp_file_too_large'] + TERMMANAGER.lang['grasp_proceed'])) {
                                window.frameElement.cancelPopUp();
                            }
                          }
                        
                    });
                });
            </script>";
      script = script.Replace("<%=ts_dialog_fileupload.ClientID %>", FileUpload.ClientID);
      Page.ClientScript.RegisterClientScriptInclude("jquery_int", @"/~/_layouts/15/TermManager/Scripts/jquery-1.8.3.min.js");
      Page.ClientScript.RegisterClientScriptBlock(this.GetType(), "ti_ca_init", script);
    }

  }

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
      PreRender += new EventHandler(this.WebPart_ClientScript_PreRender);
    }

    protected override void InitializeCulture(){
            String selectedLanguage = new System.Globalization.CultureInfo((int)Microsoft.SharePoint.SPContext.Current.Web.Language).Name;
            this.UICulture = selectedLanguage;
            this.Culture = selectedLanguage;
        }

    protected void Page_Load(object sender, EventArgs e) {
      string termId = Page.Request["termId"];
      string termStoreId = Page.Request["termStoreId"];
      string editType = Page.Request["editType"];
            
      TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
      TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.Equals(new Guid(termStoreId)));
            
      if (termStore == null) {
        termStore = session.TermStores[0];
      }

      tdv_termstore_label_content.Text = termStore.Name;
      tss_termstoreguid.Value = termStore.Id.ToString();

      Term term = termStore.GetTerm(new Guid(termId));
      if (term != null) {
        tdv_group_label_content.Text = term.TermSet.Group.Name;
        tdv_termset_label_content.Text = term.TermSet.Name;
        tss_selectedtermset.Value = term.TermSet.Id.ToString();
        tss_selectedterm.Value = termId;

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
      if (TermTools.hasRelatedTerms(t)) {
        var guids = TermTools.getRelatedGUIDs(t);

        foreach (var guid in guids) {
            
            var rTerm = ts.GetTerm(new Guid(guid));
            if (rTerm != null) tss_basket.Items.Add(new ListItem(rTerm.Name, rTerm.Id.ToString()));
        }
      }
    }

    private void setChildren(TermStore ts, Term t) {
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

      string url = SPContext.Current.Site.Url;
      CssRegistration.Register(url + "/_layouts/15/TermManager/Scripts/dynatree/ui.dynatree.css");
      CssRegistration.Register(url + "/_layouts/15/TermManager/Scripts/dynatree/jquery-ui-autocomplete.css");
      CssRegistration.Register(url + "/_layouts/15/TermManager/Css/tm_mmd.css");
    }

  }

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
      tss_allowMultiple.Value = taxonomyField.AllowMultipleValues.ToString();


      tss_selectedtermset.Value = termSetId.ToString();
      tss_selectedterm.Value = anchorId.ToString();

      TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
      foreach (TermStore ts in session.TermStores) {
        TermSet set = ts.GetTermSet(termSetId);
        tss_termstore.Items.Add(new ListItem(ts.Name, ts.Id.ToString(), set != null));
        if (set != null) {
          tss_termstoreguid.Value = ts.Id.ToString();
        }
      }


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
      this.Page.ClientScript.RegisterClientScriptInclude("use_mmd_property", @"/~/_layouts/15/TermManager/Scripts/use_mmd_property.js");

      string url = SPContext.Current.Site.Url;    
      CssRegistration.Register(url + "/_layouts/15/TermManager/Scripts/dynatree/ui.dynatree.css");
      CssRegistration.Register(url + "/_layouts/15/TermManager/Scripts/dynatree/jquery-ui-autocomplete.css");
      CssRegistration.Register(url + "/_layouts/15/TermManager/Css/tm_mmd.css");
    }

  }

  public class TermTreeBrowserForSite : LayoutsPageBase {
    protected WebPartZone CenterLeftColumn;
    protected TermTreeView TermTreeViewUserControl;
    protected WebPartZone CenterRightColumn;
    protected TermDetailsView TermDetailsView;

    protected void Page_Load(object sender, EventArgs e) {
        string store = Page.Request.QueryString["termstore"];
        string group = Page.Request.QueryString["group"];
        string termset = Page.Request.QueryString["termset"];
        string term = Page.Request.QueryString["term"];
        
        SPWebPartManager manager = (SPWebPartManager) System.Web.UI.WebControls.WebParts.WebPartManager.GetCurrentWebPartManager(this.Page);
        TermTreeView ttv = (TermTreeView)manager.WebParts[0];
        TermTreeView ttv2 = ttv;
        ttv2.TermStore = (store == "" || store == null) ? Guid.Empty.ToString() : new Guid(store).ToString();
        ttv2.Group = (group == "" || group == null) ? Guid.Empty.ToString() : new Guid(group).ToString();
        ttv2.TermSet = (termset == "" || termset == null) ? Guid.Empty.ToString() : new Guid(termset).ToString();	
        
        ttv.Term = (term == "" || term == null) ? "" : term;	
        ttv.SearchMode = true;
        ttv.Title = " ";
        ttv.DialogCSS = " { \"overflow-y\": \"auto\" } ";

        TermDetailsView tdv = (TermDetailsView) manager.WebParts[1];
        tdv.Title = "  ";

        System.Web.UI.WebControls.WebParts.ProviderConnectionPoint provider = manager.GetProviderConnectionPoints(ttv)["grasp_termtreeview_webpart_provider"];
        System.Web.UI.WebControls.WebParts.ConsumerConnectionPoint consumer = manager.GetConsumerConnectionPoints(tdv)["grasp_termtreeview_webpart_consumer"];
        
        if (manager.CanConnectWebParts(ttv, provider, tdv, consumer)) {
          manager.SPConnectWebParts(ttv, provider, tdv, consumer);
        }





    }
  }
}
