/*
 * Imports an uploaded terminology file into a term store group. On first load, under elevated
 * privileges, it fills the store and group lists from the query-string ids, using the first store
 * when the store id is the empty GUID. The upload button saves the file to a temporary path and
 * picks TBXImporter or SkosImporter by extension or content. It then runs updateTaxonomy with the
 * checkbox options and reports through the Message label and Logger.
 */
extern alias rdf;
namespace TermManager.Layouts.TermManager {
  using System;
  using System.Web.UI.WebControls;
  using Label = System.Web.UI.WebControls.Label;
  using Microsoft.SharePoint;
  using Microsoft.SharePoint.WebControls;
  using Microsoft.SharePoint.Taxonomy;

  using System.Linq;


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
    /// <summary>
    /// These carry the request's store and group ids through postbacks, and the click handler
    /// builds the importer from them rather than from the lists.
    /// </summary>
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
      // The handler is attached on every load, postbacks included, because the click event is
      // raised after Page_Load.
      UploadButton.Click+= new EventHandler(this.UploadButton_Click);

      //wenn ts nich gibt, erste
      Guid termStoreGuid = new Guid(TermstoreId.Value);
      // For the empty GUID the session's first store is used and written back to the hidden field,
      // so the list selection and the import below see the same id.
      if(termStoreGuid == Guid.Empty) {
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

        // Both lists are shown but disabled, so the target comes only from the request ids.
        ts_dialog_termstore_name.Enabled = false;
        ts_dialog_termstore_group.Enabled = false;
  
          
        
        // The site is opened again inside the delegate so that the taxonomy session runs under the
        // elevated account rather than the caller's.
        SPSecurity.RunWithElevatedPrivileges(delegate() {
          using (SPSite site = new SPSite(SPContext.Current.Site.ID, SPContext.Current.Site.Zone)) {
            var session = new TaxonomySession(site);

            // With no store, the page hides the store list and disables upload; the return only
            // leaves the delegate, but nothing follows it in Page_Load.
            if(session.TermStores.Count == 0) {
              Message.ForeColor = System.Drawing.Color.Red;
              Message.Text = "No termstore available. Please install Managed Metadata service.";
              ts_dialog_termstore_name.Visible = false;
              UploadButton.Enabled = false;
              return;
            }
            
            foreach (TermStore termstore in session.TermStores) {
              ts_dialog_termstore_name.Items.Add(new ListItem(termstore.Name, termstore.Id.ToString()));
    
              // Groups are listed only for the chosen store, and the group from the request is
              // preselected.
              if (termstore.Id == termStoreGuid) {
                foreach (Group group in termstore.Groups) {
                  ts_dialog_termstore_group.Items.Add(new ListItem(group.Name, group.Id.ToString()));
                }
                ts_dialog_termstore_group.SelectedValue = GroupId.Value;
              }
            }

            ts_dialog_termstore_name.SelectedValue = TermstoreId.Value;
          }
        });
        } catch (UnauthorizedAccessException) {
          Message.ForeColor = System.Drawing.Color.Red;
          Message.Text = "You don't have access to the termstore. Please authorize accordingly.";
          ts_dialog_termstore_name.Visible = false;
          UploadButton.Enabled = false;
        }
      }
    }

    /// <summary>
    /// Culture follows the web's language LCID, which is turned into a name, so 1033 gives en-US.
    /// </summary>
    protected override void InitializeCulture(){
            String selectedLanguage = new System.Globalization.CultureInfo((int)Microsoft.SharePoint.SPContext.Current.Web.Language).Name;
            this.UICulture = selectedLanguage;
            this.Culture = selectedLanguage;
        }

    /// <summary>
    /// Saves the upload to a temporary file, runs the chosen importer with the checkbox options and
    /// reports in Message; early returns also pass through the finally that deletes the file.
    /// </summary>
    private void UploadButton_Click(object sender, EventArgs e) {
      string tempFile = null;
      try {
        tempFile = Path.GetTempFileName();

        FileUpload.SaveAs(tempFile);
        string uploadedName = FileUpload.FileName;

        bool isTbxFile = false;
        // The extension comes from dotNetRDF's MimeTypesHelper through the rdf extern alias, and
        // it is lowered so that .TTL matches .ttl.
        string extension = rdf::VDS.RDF.MimeTypesHelper.GetTrueFileExtension(uploadedName).ToLower();
        if (extension.Equals(".tbx")) {
          isTbxFile = true;
        }
        else if (extension.Equals(".rdf") || extension.Equals(".rdfs") || extension.Equals(".skos") || extension.Equals(".owl") || extension.Equals(".nt") || extension.Equals(".n3") || extension.Equals(".trix") || extension.Equals(".trig") || extension.Equals(".ttl")) {
          isTbxFile = false;
        }
        else {
          //fallback, check for TBX in case extension is not a known mime-type or unsupported extension:
          isTbxFile = TBXImporter.isTBXformat(tempFile);
        }

        bool ignoreConstraints = ts_dialog_ignoreconstraints.Checked;
        bool moveTerms = ts_dialog_moveTerms.Checked;
        bool deleteObsoleteTerms = ts_dialog_deleteObsoleteTerms.Checked;
        bool deleteManuallyCreatedTerms = ts_dialog_deleteManuallyCreatedTerms.Checked;
        bool deleteObsoleteLabels = ts_dialog_deleteObsoleteLabels.Checked;

        Logger.log("Importing terminology/taxonomy file into termstore...");
            

        // The branches differ only in importer type. Any collected error stops before the success
        // text: with three messages, Message starts "Import failed: 3 errors occured in total."
        // and the details go only to the log.
        if (isTbxFile) {
          TBXImporter importer = new TBXImporter(new Guid(TermstoreId.Value), new Guid(GroupId.Value));
          importer.updateTaxonomy(SPContext.Current.Site, tempFile, ignoreConstraints, moveTerms, deleteObsoleteTerms, deleteManuallyCreatedTerms, deleteObsoleteLabels);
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
          importer.updateTaxonomy(SPContext.Current.Site, tempFile, ignoreConstraints, moveTerms, deleteObsoleteTerms, deleteManuallyCreatedTerms, deleteObsoleteLabels);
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
        // tempFile is null only when GetTempFileName failed; otherwise the copy is removed on
        // success, error and early return alike.
        if (tempFile != null) File.Delete(tempFile);
      }

      Logger.log("Done, importing terminology/taxonomy.");
      Message.ForeColor = System.Drawing.Color.Green;
      Message.Text = "Import successful";
    }

    /// <summary>
    /// Registers jQuery and a script that reads a picked file's size and asks before continuing
    /// above 1024*200 = 204800 bytes; declining closes the dialog through cancelPopUp.
    /// </summary>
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
      // ASP.NET does not parse this plain string, so the inline tag is replaced by hand with the
      // control's real client id.
      script = script.Replace("<%=ts_dialog_fileupload.ClientID %>", FileUpload.ClientID);
      Page.ClientScript.RegisterClientScriptInclude("jquery_int", @"/~/_layouts/15/TermManager/Scripts/jquery-1.8.3.min.js");
      Page.ClientScript.RegisterClientScriptBlock(this.GetType(), "ti_ca_init", script);
    }

  }
}
