/*
 * Holds fixed identifiers for the library's loggers, the default REST base path, and a limit of
 * 256 on cube dimensions.
 */
namespace ElneNia.TM1.REST.Server
{
    internal class GeneralConstants
    {
        internal const string DefaultLoggerId = "ElneNia.TM1.REST.Server";
        internal const string HttpClientLoggerId = "ElneNia.FrameWORQ.REST.HttpClient";
        internal const string JsonLoggerId = "ElneNia.FrameWORQ.REST.Json";
        internal const string DefaultServerBasePath = "/api/v1/";
        internal const uint CubeMaximumDimensions = 256u;
    }
}
