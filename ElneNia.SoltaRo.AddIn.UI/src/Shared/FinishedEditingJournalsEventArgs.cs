/*
 * Event data naming an entry definition and whether editing it changed anything.
 */
using System;

namespace ElneNia.SoltaRo.AddIn.UI.Shared
{
    public class FinishedEditingJournalsEventArgs : EventArgs
    {
        public string EntryDefinitionId { get; set; }
        public bool   ChangesMade       { get; set; }
    }
}
