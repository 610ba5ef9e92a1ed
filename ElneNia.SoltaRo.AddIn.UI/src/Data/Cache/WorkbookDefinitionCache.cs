using System;
using System.Collections.Generic;
using System.Linq;
using ElneNia.Toolkit.Office.Excel.Utils;
using Microsoft.Office.Interop.Excel;

namespace ElneNia.SoltaRo.AddIn.Data.Cache
{
    /// <summary>
    /// The entry definitions of one workbook, one view per worksheet, read from the names that store
    /// them in each sheet.
    /// </summary>
    public class WorkbookDefinitionCache
    {
        private readonly Dictionary<string, SheetEntryView> _sheets = new Dictionary<string, SheetEntryView>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _clearedSelections = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public WorkbookDefinitionCache(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public bool IsSheetInCache(string sheetName) => _sheets.ContainsKey(sheetName);

        /// <summary>
        /// An unknown sheet gets an empty view.
        /// </summary>
        public SheetEntryView GetSheetEntryView(string sheetName)
        {
            if (!_sheets.TryGetValue(sheetName, out var view))
            {
                view = new SheetEntryView { CurrentSelection = PreviousSelection(sheetName) };
                _sheets[sheetName] = view;
            }
            return view;
        }

        /// <summary>
        /// Forgets the definitions of every sheet but keeps the entry picked for each.
        /// </summary>
        public void ClearDefinitions()
        {
            foreach (var sheet in _sheets) _clearedSelections[sheet.Key] = sheet.Value.CurrentSelection;
            _sheets.Clear();
        }

        private string PreviousSelection(string sheetName) =>
            _sheets.TryGetValue(sheetName, out var old) ? old.CurrentSelection
            : _clearedSelections.TryGetValue(sheetName, out var selection) ? selection : null;

        /// <summary>
        /// Reads the sheet's entry definitions again; the entry picked in the ribbon is kept.
        /// </summary>
        public void PopulateEntryViewFromSheet(ref Worksheet sheet)
        {
            if (sheet == null) return;

            var view = new SheetEntryView { CurrentSelection = PreviousSelection(sheet.Name) };
            var definitions = new Dictionary<string, EntryDefinition>(StringComparer.Ordinal);
            foreach (var name in NamedRangeUtilities.FindAllNames(ref sheet))
            {
                var cleanName = NamedRangeUtilities.GetCleanName(name);
                if (!cleanName.StartsWith(EntryDefinition.NamePrefix, StringComparison.Ordinal)) continue;

                var keyAndField = cleanName.Substring(EntryDefinition.NamePrefix.Length);
                var dot = keyAndField.IndexOf('.');
                if (dot <= 0) continue;

                var key = keyAndField.Substring(0, dot);
                if (!definitions.TryGetValue(key, out var definition))
                {
                    definition = new EntryDefinition();
                    definitions[key] = definition;
                }
                definition.SetStoredField(keyAndField.Substring(dot + 1), NamedRangeUtilities.GetRefersToAddressFromName(name));
            }

            foreach (var definition in definitions.Values.Where(d => !string.IsNullOrEmpty(d.Name))) view.PutEntryDefinition(definition);
            _sheets[sheet.Name] = view;
        }

        /// <summary>
        /// Stores the definition in the sheet (replacing one of the same name) and reads the sheet again.
        /// </summary>
        public void PutEntryDefinition(ref Worksheet sheet, EntryDefinition definition, bool namesVisible)
        {
            var prefix = EntryDefinition.NamePrefix + NamedRangeUtilities.GetNamedRangeKeyFromFriendlyName(definition.Name) + NamedRangeUtilities.DefaultNamedRangeDelimiter;
            NamedRangeUtilities.RemoveNamesMatchingPattern(ref sheet, prefix);
            // The sheet references are stored as references (so Excel moves them with their cells
            // and renames them with their sheet), with this sheet's name where they have none (Excel
            // would tie them to the active sheet); the names of the definition, cube and dimensions as text.
            foreach (var field in definition.GetStoredFields())
                if (field.Key == "Name" || field.Key == "Cube" || field.Key.EndsWith(".Dimension"))
                    NamedRangeUtilities.PutNamedRangeAsString(ref sheet, prefix + field.Key, field.Value, namesVisible);
                else
                    NamedRangeUtilities.PutNamedRange(ref sheet, prefix + field.Key, string.IsNullOrEmpty(field.Value) || field.Value.Contains("!") || RangeUtilities.get_cell_value(ref sheet, field.Value).Count == 0
                        ? field.Value : "'" + sheet.Name.Replace("'", "''") + "'!" + field.Value, namesVisible);

            PopulateEntryViewFromSheet(ref sheet);
        }
    }
}
