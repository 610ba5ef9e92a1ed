/*
 * Event data carrying the entry definition identifier for starting journal editing.
 */
using System;

namespace ElneNia.SoltaRo.AddIn.UI.Shared
{
    public class StartEditingJournalsEventArgs : EventArgs
    {
        public string EntryDefinitionId { get; set; }
    }
}
