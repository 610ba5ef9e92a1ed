/*
 * Holds a hierarchy's descriptive data: names, element count, the all and default elements, its
 * levels, and the attribute definitions for elements and subsets. Only Name can be set from
 * outside.
 */
using Newtonsoft.Json.Linq;
using ElneNia.TM1.REST.Server.Classes;
using ElneNia.TM1.REST.Server.RESTUtils;

namespace ElneNia.TM1.REST.Server
{
    public class Hierarchy : IHierarchy
    {
        public string Name { get; set; }
        public string UniqueName { get; }
        public int ElementCount { get; }

        public IElement AllElement { get; }

        public IElement DefaultElement { get; }
        public System.Collections.Generic.List<ILevel> Levels { get; }

        public IAttributeDefinitions ElementAttributes { get; }

        public IAttributeDefinitions SubsetAttributes { get; }
    }
}
