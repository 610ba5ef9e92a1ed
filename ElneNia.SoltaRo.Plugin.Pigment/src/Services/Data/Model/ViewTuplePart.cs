/*
 * Defines two small header records: one holding a dimension ID, and one pairing a pivot field with
 * a member.
 */
namespace ElneNia.SoltaRo.Plugin.Pigment.Services.Data.Model
{
    public class ViewHeaderPart
    {
        public string DimensionId { get; set; }
    }

    public class ViewTuplePart
    {
        public string PivotFieldId { get; set; }
        public string MemberId { get; set; }
    }
}
