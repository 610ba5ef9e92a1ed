/*
 * Wraps an OracleMember for a grid axis and passes its dimension name, name and cube list straight
 * through on each read.
 */
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.Oracle.Services.Metadata
{
    /// <summary>
    /// Represents a data grid member
    /// </summary>
    public class OracleAxisMember
    {
        private readonly OracleMember _member;

        public string DimensionName => _member.DimensionName;

        public string Name => _member.Name;

        /// <summary>
        /// Returns the wrapped member's own list, so changes made through either object show up in
        /// both.
        /// </summary>
        public List<string> UsedInCubes => _member.UsedInCubes;

        public OracleAxisMember(OracleMember member)
        {
            _member = member;
        }
    }
}
