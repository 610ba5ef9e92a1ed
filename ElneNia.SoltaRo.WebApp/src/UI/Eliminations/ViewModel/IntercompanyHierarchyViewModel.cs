/*
 * Exposes a consolidation node's member name, friendly name and status for display in an
 * intercompany hierarchy, reading each value from the wrapped node on every access.
 */
using ElneNia.SoltaRo.Framework.Data.Interco;

namespace ElneNia.SoltaRo.WebApp.UI.Eliminations.ViewModel
{
    public class IntercompanyHierarchyViewModel
    {
        public IntercompanyHierarchyViewModel(IntercoConsolidationNodeDto consolidationNodeDto)
        {
            consolidationNode = consolidationNodeDto;
        }
        public string Name
        {
            get
            {
                return consolidationNode.MemberName;
            }
        }

        public string DisplayName
        {
            get
            {
                return consolidationNode.FriendlyName;
            }
        }

        /// <summary>
        /// A node counts as valid only when it is both flagged valid and exists.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return consolidationNode.IsValid && consolidationNode.Exists;
            }
        }

        private IntercoConsolidationNodeDto consolidationNode;
   }
}
