/*
 * Pairs a dimension name with an element name for a view title.
 */
namespace ElneNia.TM1.REST.Server
{
    public class ViewResultTitleElement
    {
        public string DimensionName { get; set; }

        public string ElementName { get; set; }
    }
}
