using ElneNia.SoltaRo.Plugin.Oracle.Services.API.Model.GetDimensions;
using System.Collections.Generic;
using System.Linq;

namespace ElneNia.SoltaRo.Plugin.Oracle.Services.Metadata
{
    //  Want some small abstraction here in case we need to swap out these models to use another sdk/library
    //  for now it links directly to the actual model returned from the API
    public class OracleDimension
    {
        /// <summary>
        /// Stored but not read by any shown member.
        /// </summary>
        private readonly AppDimension _appDimension;

        public string Name { get; set; }

        /// <summary>
        /// Stays null until Load fills it, and is left null when no elements are returned for the
        /// dimension.
        /// </summary>
        public List<string> CubeList { get; set; }

        public List<OracleMember> Members { get; set; } = new List<OracleMember>();

        public OracleDimension(AppDimension appDimension)
        {
            _appDimension = appDimension;

            Name = appDimension.DimensionName;
        }

        public override string ToString() => Name;
    }
}
