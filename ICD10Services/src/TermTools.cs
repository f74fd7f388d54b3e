/*
 * Finds the term whose custom "uri" property equals a given URI and returns that same property
 * from the term's parent. It returns null when the URI is empty, no term matches, the term has no
 * parent, or the parent lacks the property.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using System;
using System.Linq;
using System.Web;

namespace ICD10_Services
{
    public class TermTools
    {
        public const string CUSTOM_PROPERTY_URI = "uri";


        public static string getParentUri(string termStoreId, string termUri)
        {
            if (termUri == "")
                return null;
            TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
            TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termStoreId));
            // If no term store's id text equals termStoreId, the session's first term store is
            // used instead.
            if (termStore == null)
                termStore = session.TermStores[0];
            TermCollection terms = termStore.GetTermsWithCustomProperty(TermTools.CUSTOM_PROPERTY_URI, termUri, false);
            if (terms.Count == 0)
                return null;
            // Only the first matching term is examined, even when several terms match.
            if (terms[0].Parent == null)
                return null;
            if (terms[0].Parent.CustomProperties.ContainsKey(TermTools.CUSTOM_PROPERTY_URI))
                return terms[0].Parent.CustomProperties[TermTools.CUSTOM_PROPERTY_URI];
            else
                return null;
        }
    }
}
