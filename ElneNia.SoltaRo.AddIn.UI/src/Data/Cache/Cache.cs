using System;
using System.Collections.Generic;
using System.Linq;

namespace ElneNia.SoltaRo.AddIn.Data.Cache
{
    /// <summary>
    /// The add-in's memory of the server and the open workbooks: journal cubes, entry definitions per
    /// workbook and the statuses of entries.
    /// </summary>
    public class Cache
    {
        private readonly Dictionary<string, CubeDefinition> _cubes = new Dictionary<string, CubeDefinition>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, WorkbookDefinitionCache> _workbooks = new Dictionary<string, WorkbookDefinitionCache>(StringComparer.OrdinalIgnoreCase);

        public EntryStatusCache CachedEntryStatuses { get; } = new EntryStatusCache();

        public bool IsCubeInCache(string cubeName) => cubeName != null && _cubes.ContainsKey(cubeName);

        public CubeDefinition GetCubeDefinitionCache(string cubeName) => cubeName != null && _cubes.TryGetValue(cubeName, out var cube) ? cube : null;

        public void PutCubeDefinitionCache(CubeDefinition cube) => _cubes[cube.Name] = cube;

        public List<CubeDefinition> GetCubes() => _cubes.Values.ToList();

        /// <summary>
        /// Names of the cubes whose configuration allows journal entries.
        /// </summary>
        public List<string> GetCubeNames() => _cubes.Values.Where(cube => cube.IsValidConfiguration).Select(cube => cube.Name).ToList();

        public void DestroyCubeDefinitionCache() => _cubes.Clear();

        /// <summary>
        /// An unknown workbook gets an empty cache.
        /// </summary>
        public WorkbookDefinitionCache GetWorkbookDefinitionCache(string workbookName)
        {
            if (!_workbooks.TryGetValue(workbookName, out var workbook))
            {
                workbook = new WorkbookDefinitionCache(workbookName);
                _workbooks[workbookName] = workbook;
            }
            return workbook;
        }

        public void DestroyWorkbookDefinitionCache(string workbookName) => _workbooks.Remove(workbookName);

        /// <summary>
        /// Forgets every workbook's definitions; the entry picked for each sheet is kept.
        /// </summary>
        public void DestroyDefinitionCache()
        {
            foreach (var workbook in _workbooks.Values) workbook.ClearDefinitions();
        }

        public void DestroyEntryStatusCache() => CachedEntryStatuses.Clear();
    }
}
