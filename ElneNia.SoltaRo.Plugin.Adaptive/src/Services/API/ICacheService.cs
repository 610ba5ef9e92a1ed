/*
 * Stores and returns responses keyed by request string, with an on/off switch and a clear
 * operation.
 */
namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API
{
    public interface ICacheService
    {
        bool Enabled { get; set; }
        void ClearCache();
        string GetCachedCall(string request);
        void PutCachedCall(string request, string response);
    }
}
