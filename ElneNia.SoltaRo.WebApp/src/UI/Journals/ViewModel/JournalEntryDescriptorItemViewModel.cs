/*
 * Turns a JournalEntryDescriptorDto into an immutable list row for a named cube. The status is
 * stored as a display string with its matching icon.
 */
using ElneNia.SoltaRo.Framework.Data.Journals;
using ElneNia.SoltaRo.WebApp.UI.Journals.Utils;
using ElneNia.Utils.Static;
using System;

namespace ElneNia.SoltaRo.WebApp.UI.Journals.ViewModel {
    /// <summary>
    /// One row of a journal list: the entry's descriptor and the cube it belongs to.
    /// </summary>
    public class JournalEntryDescriptorItemViewModel {
        public JournalEntryDescriptorItemViewModel(string cube, JournalEntryDescriptorDto descriptor) {
            Cube = cube;
            EntryNumber = descriptor.EntryNumber;
            Description = descriptor.Description;
            Group = descriptor.Group;
            // Status holds the display name, not the enum value. JournalsSummaryView compares it
            // against display names, such as that of Posted.
            Status = EnumUtils.GetDisplayName(descriptor.Status);
            // The icon is worked out from the raw status, not from the display string.
            StatusIcon = JournalsUtils.GetStatusIcon(descriptor.Status);
            LastAuthor = descriptor.LastAuthor;
            LastUpdated = descriptor.LastUpdated;
            IntercoBatchId = descriptor.IntercoBatchId;
        }

        public string Cube { get; }
        public string EntryNumber { get; }
        public string Description { get; }
        public string Group { get; }
        public string Status { get; }
        public string StatusIcon { get; }
        public string LastAuthor { get; }
        public DateTime LastUpdated { get; }
        public string IntercoBatchId { get; }
    }
}
