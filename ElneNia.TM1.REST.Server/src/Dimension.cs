/*
 * Holds a dimension's name and the REST connection it was created from. Instances come only from
 * the internal constructor, which chains to the private one so that the Changed flag starts false.
 */
using System.Collections.Generic;
using ElneNia.TM1.REST.Server.RESTUtils;

namespace ElneNia.TM1.REST.Server
{
    public class Dimension : ITrackChanges, IDimension
    {
        private readonly RESTConnection _connection;

        private Dimension()
        {
            Changed = false;
        }

        internal Dimension(RESTConnection cachedConnection, string name) : this()
        {
            _connection = cachedConnection;
            Name = name;
        }

        public string Name { get; }
        public string UniqueName { get; }
        public IHierarchy DefaultHierarchy { get; }
        public List<IHierarchy> Hierarchies { get; }
        public bool Changed { get; private set; }

        public void Refresh()
        {
        }
    }
}
