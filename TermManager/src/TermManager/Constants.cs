/*
 * Key names for term node properties; each TERM_NODE_* value is "TermNode" joined with the
 * matching suffix, e.g. "TermNode" + URI_SUFFIX gives "TermNode.URI".
 */
namespace TermManager
{
    class Constants
    {
        public const string URI_SUFFIX = ".URI";
        public const string LABEL_SUFFIX = ".Label";
        public const string GUID_SUFFIX = ".GUID";
        public const string TERMSTORE_SUFFIX = ".Termstore";
        public const string TERM_NODE_URI = "TermNode.URI";
        public const string TERM_NODE_LABEL = "TermNode.Label";
        public const string TERM_NODE_GUID = "TermNode.GUID";
        public const string TERM_NODE_TERMSTORE = "TermNode.Termstore";
    }
}
