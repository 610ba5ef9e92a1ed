/*
 * Extends the base member record with two account flags, both false until a caller sets them.
 */
namespace ElneNia.SoltaRo.Framework.Data.Interco
{
    public class IntercoAccountMemberDto : IntercoMemberDto
    {
        public bool CheckAgree { get; set; }

        public bool IsCreditAccount { get; set; }

        public IntercoAccountMemberDto() : base()
        {
        }

    }
}
