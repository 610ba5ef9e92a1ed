/*
 * Builds a member tree from an element record: each node copies the element's fields, takes the
 * given dimension name and recursively wraps the element's children.
 */
using ElneNia.SoltaRo.Plugin.Oracle.Services.API.Model.GetElements;
using System.Collections.Generic;
using System.Linq;

namespace ElneNia.SoltaRo.Plugin.Oracle.Services.Metadata
{
    public class OracleMember
    {
        public string DimensionName { get; set; }

        public string Name { get; set; }

        public string ID { get; set; }

        public string Path { get; set; }

        public string Alias { get; set; }

        public string Description { get; set; }

        public string UniqueName { get; set; }

        public List<string> UsedInCubes { get; set; }

        public List<OracleMember> Members { get; set; }

        public OracleMember(string dimensionName, Child element)
        {
            DimensionName = dimensionName;

            Name = element.Name;
            ID = element.ID;
            Path = element.Path;
            Alias = element.Alias;
            Description = element.Description;
            UniqueName = element.UniqueName;

            // UsedIn must not be null here, because ToList throws on a null source.
            UsedInCubes = element.UsedIn.ToList();

            // Each descendant gets the root call's dimension name; null Children gives null, which
            // is replaced below by an empty list so Members can always be walked.
            Members = element.Children?
                .Select(x => new OracleMember(dimensionName, x)).ToList();

            //Leaf members have no children
            Members = Members ?? new List<OracleMember>();
        }

        public override string ToString() => Name;
    }
}
