/*
 * Describes one axis entry by dimension, subset and expression, all strings defaulting to null.
 */
namespace ElneNia.TM1.REST.Server
{
    public class ViewAxisComponent : IViewAxisComponent
    {
        public string DimensionName { get; set; }

        public string SubsetName { get; set; }

        public string Expression { get; set; }
    }
}
