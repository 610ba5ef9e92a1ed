/*
 * Holds one element of a hierarchy as a plain property bag, with no behaviour of its own; nested
 * elements sit in Children, so a whole tree of elements can be held at once.
 */
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.Oracle.Services.API.Model.GetElements
{
    public class Child
    {

        public string DimName { get; set; }

        public List<string> UsedIn { get; set; }

        public string DataStorage { get; set; }

        public int ObjectType { get; set; }

        public string DisplayPath { get; set; }

        public bool TwoPass { get; set; }

        public int Generation { get; set; }

        public bool InvalidDueToValidIntersection { get; set; }

        public string AliasPath { get; set; }

        public int Level { get; set; }

        public string OldName { get; set; }

        public string DataType { get; set; }

        /// <summary>
        /// Holds the same type again, so the tree can be as deep as the data is. The property is
        /// null unless something sets it, so code that walks the tree should check it before
        /// iterating.
        /// </summary>
        public List<Child> Children { get; set; }

        public string ParentName { get; set; }

        public bool Valid { get; set; }

        public string Name { get; set; }

        public string ID { get; set; }

        public string Path { get; set; }

        public string Alias { get; set; }

        public string Description { get; set; }

        public string UniqueName { get; set; }

        public List<Link> Links { get; set; }
    }
}
