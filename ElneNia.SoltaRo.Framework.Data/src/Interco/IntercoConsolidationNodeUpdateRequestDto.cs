/*
 * Carries an original member name next to new name values. Nothing here checks or fills any of the
 * three properties.
 */
namespace ElneNia.SoltaRo.Framework.Data.Interco
{
    public class IntercoConsolidationNodeUpdateRequestDto
    {
        public string OriginalMemberName { get; set; }

        public string MemberName { get; set; }

        public string FriendlyName { get; set; }

        public IntercoConsolidationNodeUpdateRequestDto()
        {
        }
    }
}
