/*
 * Holds string constants: four property-name suffixes and four full TermNode property keys.
 */
using System;
using System.Web;

namespace ICD10_Services
{
    public class Constants
    {
        public const string URI_SUFFIX = ".URI";
        public const string LABEL_SUFFIX = ".Label";
        public const string GUID_SUFFIX = ".GUID";
        public const string TERMSTORE_SUFFIX = ".Termstore";

        /// <summary>
        /// Each key is "TermNode" followed by the matching suffix above.
        /// </summary>
        public const String TERM_NODE_URI = "TermNode.URI";
        public const String TERM_NODE_LABEL = "TermNode.Label";
        public const String TERM_NODE_GUID = "TermNode.GUID";
        public const String TERM_NODE_TERMSTORE = "TermNode.Termstore";
    }
}
