using System;
using System.Collections.Generic;
using System.Linq;

namespace ElneNia.SoltaRo.AddIn.Data.Cache
{
    /// <summary>
    /// What a member name typed on a sheet stands for on the server: its official name and whether it
    /// exists and may be written and posted. IsDirty marks a name not yet validated.
    /// </summary>
    public class ElementMapping
    {
        public string UserSpecifiedName { get; set; }
        public string RawElementName { get; set; }
        public bool ElementExists { get; set; }
        public bool ElementValidForPosting { get; set; }
        public bool ElementValidForWrite { get; set; }
        public bool IsDirty { get; set; }
    }

    /// <summary>
    /// The element mappings of one dimension, by the name typed on the sheet.
    /// </summary>
    public class DimensionMappingCache
    {
        private readonly Dictionary<string, ElementMapping> _mappings = new Dictionary<string, ElementMapping>(StringComparer.Ordinal);

        public bool IsMappingInCache(string userSpecifiedName) => userSpecifiedName != null && _mappings.ContainsKey(userSpecifiedName);

        public ElementMapping GetMapping(string userSpecifiedName) => _mappings[userSpecifiedName];

        public void PutMapping(string userSpecifiedName, ElementMapping mapping) => _mappings[userSpecifiedName] = mapping;

        /// <summary>
        /// Marks the name for validation with the server.
        /// </summary>
        public void InvalidateCachedMapping(string userSpecifiedName)
        {
            _mappings[userSpecifiedName] = new ElementMapping { UserSpecifiedName = userSpecifiedName, RawElementName = userSpecifiedName, IsDirty = true };
        }

        public List<string> GetUnmappedUserSpecifiedNames() => _mappings.Values.Where(m => m.IsDirty).Select(m => m.UserSpecifiedName).ToList();
    }
}
