/*
 * Declares two handler signatures, each taking a sender object and its own journal-editing event
 * arguments type.
 */
using ElneNia.SoltaRo.AddIn.UI.Shared;

namespace ElneNia.SoltaRo.AddIn.COM
{
    public delegate void StartEditingJournalsEventHandler(object sender, StartEditingJournalsEventArgs e);
    public delegate void FinishedEditingJournalsEventHandler(object sender, FinishedEditingJournalsEventArgs e);
}
