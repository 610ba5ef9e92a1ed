/*
 * An archive log entry for a text message at a log level, with error message and error details
 * fields.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase.Interfaces
{
    public interface IArchiveLogMessageEntry : IArchiveLogEntry
    {
        string LogLevel { get; }
        
        string Message { get; }
        
        string ErrorMessage { get; }
        
        string ErrorDetails { get; }
    }
}
