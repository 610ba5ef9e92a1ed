/*
 * An archive log entry that carries a named file, with raw bytes, typed content and a string form.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase.Interfaces
{
    public interface IArchiveLogFileEntry : IArchiveLogEntry
    {
        string Filename { get; }
        
        int Size { get; }

        byte[] GetFileData();
        
        void SetContent<T>(T item);
        T GetContent<T>() where T : class;
        
        string GetContent();
    }
}
