// ReSharper disable once CheckNamespace
namespace ElneNia.SoltaRo.Framework.Data.Configuration
{
    /// <summary>
    /// Names an entry group; DisplayOrder is a plain int defaulting to 0.
    /// </summary>
    public class EntryGroupDto
    {
        public string Name { get; set; }
        public int DisplayOrder { get; set; }
    }
}
