/*
 * Fallback values used when the configuration leaves the host, base path or content type unset.
 */
namespace ElneNia.SoltaRo.Client.REST.Connections
{
    public static class Constants
    {
        public const string DefaultSoltaRoServerAddress = "localhost";
        public const string DefaultSoltaRoServerBasePath = "/soltaro/";
        public const string DefaultSoltaRoServerContentType = "application/json";
    }
}
