/*
 * Bundles a result flag, an error message and a journal entry descriptor as settable values, none
 * of them set here.
 */
using ElneNia.SoltaRo.Framework.Data.Journals;

namespace ElneNia.SoltaRo.Framework.Data.Interco
{
    public class IntercoJournalCreateMessageDto
    {
        public bool CreateResult { get; set; }

        public string CreateErrorMessage { get; set; }

        public JournalEntryDescriptorDto CreatedEntryDescriptor { get; set; }
    }
}
