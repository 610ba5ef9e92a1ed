using System;
using System.Collections.Generic;
using System.Linq;

namespace ElneNia.SoltaRo.AddIn.Data.Cache
{
    /// <summary>
    /// Entry statuses by cube and entry number (case-insensitive). Invalidating an entry keeps it
    /// listed as dirty until a status read from the server is put back.
    /// </summary>
    public class EntryStatusCache
    {
        private readonly Dictionary<string, EntryStatus> _statuses = new Dictionary<string, EntryStatus>(StringComparer.OrdinalIgnoreCase);

        private static string Key(string cube, string id) => (cube ?? "") + "\u0001" + (id ?? "");

        public bool IsEntryInCache(string cube, string id) => _statuses.ContainsKey(Key(cube, id));

        public EntryStatus GetEntryStatus(string cube, string id) => _statuses.TryGetValue(Key(cube, id), out var status) ? status : null;

        public void PutEntryStatus(string cube, string id, EntryStatus status) => _statuses[Key(cube, id)] = status;

        public void InvalidateEntryStatusCache(string cube, string id)
        {
            if (_statuses.TryGetValue(Key(cube, id), out var status))
                status.IsDirty = true;
            else
                _statuses[Key(cube, id)] = new EntryStatus { Cube = cube, Id = id, IsDirty = true };
        }

        public List<EntryStatus> GetDirtyEntryStatuses() => _statuses.Values.Where(status => status.IsDirty).ToList();

        public void Clear() => _statuses.Clear();
    }
}
