/*
 * Holds one node's member name, friendly name and two status flags. The strings start null and the
 * flags start false.
 */
namespace ElneNia.SoltaRo.Framework.Data.Interco
{
    public class IntercoConsolidationNodeDto
    {
        public string MemberName { get; set; }

        public string FriendlyName { get; set; }

        public bool IsValid { get; set; }

        public bool Exists { get; set; }

        public IntercoConsolidationNodeDto() : base()
        {
        }
    }
}
