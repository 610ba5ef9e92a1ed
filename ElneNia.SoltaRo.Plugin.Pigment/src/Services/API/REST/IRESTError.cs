/*
 * Describes a REST call error as a numeric code plus a message.
 */
namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST
{
    public interface IRESTError
    {
        int ErrorCode { get; set; }
        string ErrorMessage { get; set; }
    }
}
