/*
 * An archive log entry for one recorded HTTP exchange, exposing its archive plus the URL, response
 * status and size.
 */
using ElneNia.HttpRecorder.Repositories.HAR;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase.Interfaces
{
    public interface IArchiveLogHarEntry : IArchiveLogEntry
    {
        HttpArchive GetHttpArchive();
        
        long ResponseSize { get; }
        
        int ResponseStatusCode { get; }
        
        string ResponseStatusMessage { get; }
        
        string Url { get; }
    }
}
