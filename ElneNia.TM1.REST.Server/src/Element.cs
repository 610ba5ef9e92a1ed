/*
 * Holds one element's name, index, level, type, unique name, attribute values and child edges, all
 * fixed after construction. The three constructors differ only in how the attribute dictionary and
 * the component list are supplied, and each leaves Components non-null.
 */
using System.Collections.Generic;
using ElneNia.Toolkit.Utils;

namespace ElneNia.TM1.REST.Server
{
    public class Element : IElement
    {
        /// <summary>
        /// The attribute dictionary is stored as passed, so the caller's dictionary and its key
        /// comparer are shared with this element; a null components list becomes an empty one.
        /// </summary>
        public Element(string name, int index, int level, ElementType type, string uniqueName, Dictionary<string, object> attributeValues, List<Edge> components = null)
        {
            AttributeValues = attributeValues;
            Name = name;
            Index = index;
            Level = level;
            Type = type;
            UniqueName = uniqueName;
            Components = components ?? new List<Edge>();
        }

        /// <summary>
        /// The shorter form for replies without attributes: the element gets an empty attribute
        /// dictionary that ignores case and spaces, and no components.
        /// </summary>
        public Element(string name, int index, int level, ElementType type, string uniqueName)
            : this(name, index, level, type, uniqueName, new Dictionary<string, object>(new CaseAndSpaceInsensitiveComparer()))
        {
        }

        public Element()
        {
            // Name and unique name stay null and the numbers stay zero, but the attribute
            // dictionary and the component list are still created empty.
            AttributeValues = new Dictionary<string, object>(new CaseAndSpaceInsensitiveComparer());
            Components = new List<Edge>();
        }

        public Dictionary<string, object> AttributeValues { get; }
        public int Index { get; }
        public int Level { get; }
        public string Name { get; }
        public ElementType Type { get; }
        public string UniqueName { get; }
        public List<Edge> Components { get; }
    }
}
