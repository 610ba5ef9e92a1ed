using System.Collections.Generic;
using System.Linq;

namespace ElneNia.SoltaRo.Plugin.Oracle.Services.Metadata
{
    /// <summary>
    /// Pairs the dimensions of one axis with the members chosen for them.
    /// </summary>
    public class OracleAxisMetadata
    {
        public int AxisIndex { get; set; } = 0;

        /// <summary>
        /// Builds the whole name list on every read, so it costs a pass over the members each time.
        /// </summary>
        public bool IsValid => GetMemberNames() != null;

        public List<string> DimensionNames { get; }

        public List<OracleAxisMember> Members { get; set; } = new List<OracleAxisMember>();

        public OracleAxisMetadata(int index, List<string> dimensionNames)
        {
            AxisIndex = index;

            DimensionNames = dimensionNames;
        }

        /// <summary>
        /// Gets the member names.  Returns null if the member count is not equal to the dimension count.  Sorts members in the order of the dimensions
        /// </summary>
        /// <returns></returns>
        public List<string> GetMemberNames()
        {
            //Counts must be equal
            if (DimensionNames.Count != Members.Count)
            {
                // A count mismatch means a dimension is missing or duplicated, so the axis is
                // treated as invalid.
                return null;
            }

            var result = new List<string>();

            foreach (var dimensionName in DimensionNames)
            {
                //Get by dimension name otherwise this is null and considered invalid
                OracleAxisMember member = Members.FirstOrDefault(x => x.DimensionName == dimensionName);
                if (member != null)
                {
                    result.Add(member.Name);
                }
                else
                {
                    return null;
                }
            }

            return result;
        }
    }
}
