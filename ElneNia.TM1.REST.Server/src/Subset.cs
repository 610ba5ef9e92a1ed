/*
 * Read-only description of one subset: its names, the alias in use, an expression, type,
 * expand-above flag, element count and element names, set once by an internal constructor.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using ElneNia.TM1.REST.Server.Classes;
using ElneNia.TM1.REST.Server.RESTUtils;

namespace ElneNia.TM1.REST.Server
{
    public class Subset : ISubset
    {
        internal Subset(string name, string uniqueName, string alias, string expression, SubsetType type, bool expandAbove, int elementCount, List<string> elementList = null)
        {
            Name = name;
            UniqueName = uniqueName;
            SelectedAlias = alias;
            Expression = expression;
            Type = type;
            ExpandAbove = expandAbove;
            ElementCount = elementCount;
            // A null element list becomes an empty one, so ElementList is never null; ElementCount
            // is stored as given and is not worked out from this list.
            ElementList = elementList ?? new List<string>();
        }

        public string Name { get; }

        public string UniqueName { get; }

        public string SelectedAlias { get; }

        public string Expression { get; }

        public SubsetType Type { get; }

        public bool ExpandAbove { get; }

        public int ElementCount { get; }

        public List<string> ElementList { get; }
    }
}
