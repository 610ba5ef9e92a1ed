// ReSharper disable once CheckNamespace
namespace ElneNia.SoltaRo.Framework.Data.Configuration
{
    /// <summary>
    /// Holds a prefix, a counter format and the next counter value, which defaults to 0.
    /// </summary>
    public class EntrySuffixDto
    {
        public string Prefix { get; set; }
        public string CounterFormat { get; set; }
        public int CounterNext { get; set; }
    }
}
