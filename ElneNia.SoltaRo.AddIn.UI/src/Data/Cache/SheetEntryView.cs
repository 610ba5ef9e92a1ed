using System;
using System.Collections.Generic;
using System.Linq;

namespace ElneNia.SoltaRo.AddIn.Data.Cache
{
    /// <summary>
    /// The entry definitions of one worksheet, by name, and the entry picked for it in the ribbon.
    /// </summary>
    public class SheetEntryView
    {
        private readonly Dictionary<string, EntryDefinition> _definitions = new Dictionary<string, EntryDefinition>(StringComparer.Ordinal);

        public string CurrentSelection { get; set; }

        public bool IsDefinitionInCache(string name) => name != null && _definitions.ContainsKey(name);

        public EntryDefinition GetEntryDefinition(string name) => _definitions[name];

        public List<EntryDefinition> GetEntryDefinitionList() => _definitions.Values.ToList();

        public List<string> GetEntryDefinitionNames() => _definitions.Keys.ToList();

        internal void PutEntryDefinition(EntryDefinition definition) => _definitions[definition.Name] = definition;
    }
}
