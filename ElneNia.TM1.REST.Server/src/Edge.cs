/*
 * Immutable weighted link from a parent element name to a child element name, created only inside
 * this assembly; Element keeps a list of these as its Components.
 */
namespace ElneNia.TM1.REST.Server
{
    public class Edge : IEdge
    {
        internal Edge(string parentName, string childName, double weight)
        {
            ParentName = parentName;
            ChildName = childName;
            Weight = weight;
        }

        public string ParentName { get; }

        public string ChildName { get; }

        public double Weight { get; }
    }
}
