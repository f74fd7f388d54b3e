/*
 * Holds what a term's tooltip in the tree shows; the constructor only stores its arguments, so the
 * two lists are the caller's own instances and a null stays null.
 */
using System.Collections.Generic;

namespace Grasp.ServiceLibrary.Data
{
    /// <summary>What the tooltip of a term in the tree shows.</summary>
    public class TermTooltipData
    {
        public string termSet;
        public string group;
        public string description;
        public List<string> parents;
        public List<string> synonyms;

        public TermTooltipData(string termSet, string group, string description, List<string> parents, List<string> synonyms)
        {
            this.termSet = termSet;
            this.group = group;
            this.description = description;
            this.parents = parents;
            this.synonyms = synonyms;
        }
    }
}
