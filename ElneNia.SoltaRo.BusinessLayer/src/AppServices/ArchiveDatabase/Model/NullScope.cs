/*
 * An IDisposable whose Dispose does nothing, usable as an empty scope.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase.Model
{
    public class NullScope : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
