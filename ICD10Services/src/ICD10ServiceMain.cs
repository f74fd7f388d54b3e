/*
 * Builds the HTML for one ICD-10 page. It makes a navigation bar, adds an up link when TermTools
 * finds a parent URI for the page's term, then appends the page file read from the installed zip
 * archive.
 */
using System;
using System.Web;
using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace ICD10_Services
{
    public class ICD10ServiceMain
    {

        public static string readHTMLContent(string termStoreId, string file, string uri)
        {
            string icd10filepath = SPUtility.GetVersionedGenericSetupPath("TEMPLATE\\FEATURES\\ICD10_ICD10\\ICD10Content\\ICD_10-v2.ZIP", 15);
            string nav = "";
            nav += "<a title=\"Home\"><div class=\"icd10_home_button\"></div></a>";
            nav += "<a title=\"Zurück\"><div class=\"icd10_backward_button\"></div></a>";
            nav += "<a title=\"Vorwärts\"><div class=\"icd10_forward_button\"></div></a>";
            String parenturi = TermTools.getParentUri(termStoreId, uri);
            if (parenturi != null)
            {
                String parentsite = new Uri(parenturi).Fragment;
                // The fragment keeps its leading '#', so "#A00" becomes "A/A00.html", using the
                // first character after '#' as the folder. A fragment with nothing after '#' makes
                // Substring throw.
                parentsite = parentsite.Substring(1, 1) + "/" + parentsite.Substring(1) + ".html";
                nav += String.Format("<a title=\"Nach oben\"><div class=\"icd10_up_button\" href=\"{0}\"></div></a>", parentsite);
            }
            // A file path not found in the archive makes this call throw an ArgumentException.
            string content = ICD10ContentReader.readFromICD10Content(icd10filepath, file);
            return String.Format("<div class=\"htmlcontent\"><div class=\"icd10_navigationBar\">{0}</div>{1}</div>", nav, content);
        }
    }
}
