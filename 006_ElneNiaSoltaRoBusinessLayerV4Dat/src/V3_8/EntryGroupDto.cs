// ReSharper disable once CheckNamespace
namespace ElneNia.SoltaRo.BusinessLayer.V4.Database.V3_8
{
    /// <summary>
    /// A journal entry group, listed by DisplayOrder.
    /// </summary>
    public class EntryGroupDto
    {
        public string Name { get; set; }
        public int DisplayOrder { get; set; }
    }
}
