/*
 * Holds one open journal entry for editing: the entry as stored (Entry) and the editor view model
 * that carries the user's changes. ToEntry merges the two into a new entry object. IsDirty
 * compares that merged result, as JSON, with a snapshot taken by ResetToEntry. Calling
 * ResetToEntry with a saved entry and a new editor makes the saved state the new baseline.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using MudBlazor;
using Newtonsoft.Json;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Execution.Generation;
using ElneNia.SoltaRo.BusinessLayer.Execution.Generation.Preview;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using System;
using System.Linq;
using ElneNia.SoltaRo.Framework.Data.Journals;
using ElneNia.SoltaRo.WebApp.UI.Journals.ViewModel;

namespace ElneNia.SoltaRo.WebApp.Services.Editing
{
    /// <summary>
    /// Both methods have empty bodies, so disposing this type releases nothing.
    /// </summary>
    public class JournalEditItem : IDisposable
    {
        /// <summary>
        /// JSON of ToEntry() taken at the last ResetToEntry. The baseline is built from the same
        /// merge that IsDirty uses, so a freshly opened entry starts clean even if the editor fills
        /// in defaults such as "" for a null group.
        /// </summary>
        private string _initialEntry;

        /// <summary>
        /// entry, its Descriptor and editor must be non-null, because ResetToEntry calls ToEntry,
        /// which reads all three.
        /// </summary>
        public JournalEditItem(string cubeName, JournalEntryDto entry, JournalEntryEditViewModel editor)
        {
            CubeName = cubeName;
            ResetToEntry(entry, editor);
        }

        /// <summary>
        /// A new GUID for each item, so two open items with the same entry number, such as one from
        /// each of two cubes, still get distinct keys.
        /// </summary>
        public string UniqueId { get; } = Guid.NewGuid().ToString();
        public string CubeName { get; }

        /// <summary>The entry as it was opened or last saved.</summary>
        public JournalEntryDto Entry { get; private set; }

        public JournalEntryEditViewModel Editor { get; private set; }

        public string Id => Entry.Descriptor.EntryNumber;
        public string Name => Id;

        /// <summary>
        /// Serializes the whole entry on each read. For example, changing the description from "A"
        /// to "B" makes this true, and changing it back to "A" makes it false again.
        /// </summary>
        public bool IsDirty => JsonConvert.SerializeObject(ToEntry()) != _initialEntry;

        public void ResetToEntry(JournalEntryDto entry, JournalEntryEditViewModel editor)
        {
            Entry = entry;
            Editor = editor;
            // Entry and Editor are assigned before this line, because ToEntry reads both of them.
            _initialEntry = JsonConvert.SerializeObject(ToEntry());
        }

        /// <summary>
        /// The entry, under its own number, with the editor's description, group, header selections
        /// and lines; blank lines and the total line are left out.
        /// </summary>
        public JournalEntryDto ToEntry()
        {
            // The JSON round trip builds a separate object graph, so the changes made below never
            // touch Entry itself.
            var entry = JsonConvert.DeserializeObject<JournalEntryDto>(JsonConvert.SerializeObject(Entry));
            entry.Descriptor.Description = Editor.Description ?? "";
            entry.Descriptor.Group = Editor.SelectedGroup ?? "";
            foreach (var sessionElement in Editor.JournalSessionElements)
                entry.HeaderSelections[sessionElement.DimensionName] = sessionElement.ElementName;
            // Runs after the session elements, so a header dimension with the same name overwrites
            // the session value.
            foreach (var headerDimension in Editor.HeaderDimensions)
                entry.HeaderSelections[headerDimension.Name] = headerDimension.SelectedMember ?? "";
            // The entry's lines are replaced entirely. Selections with no dimension are dropped,
            // and two selections naming the same dimension make ToDictionary throw.
            entry.Lines = Editor.Lines.Where(line => !line.IsTotalLine && !line.IsBlank).Select(line => new JournalEntryLineDto
            {
                LineSelections = line.LineDimensionSelections.Where(selection => selection.Dimension != null)
                    .ToDictionary(selection => selection.Dimension.Name, selection => selection.SelectedMember ?? ""),
                Comment = line.Note,
                IsCreditAccount = line.CrAsNegative,
                PreAdjAmount = line.PreAdjustedAmount,
                DebitAmount = line.DrAmount,
                CreditAmount = line.CrAmount,
                PostAdjAmount = line.PostAdjustedAmount
            }).ToList();
            return entry;
        }

        public void Dispose()
        {
        }

        private void DisposePreviewJournalEntrys()
        {
        }
    }
}
