/*
 * Read-only description of one level: its names, level number and element count.
 */
using Newtonsoft.Json.Linq;

namespace ElneNia.TM1.REST.Server
{
    public class Level : ILevel
    {
        public string Name { get; }
        public string UniqueName { get; }
        public int Number { get; }
        public int ElementCount { get; }
    }
}
