/*
 * Pairs a numeric error code with its message.
 */
namespace ElneNia.SoltaRo.Plugin.Anaplan.Services.API.REST
{
    public interface IRESTError
    {
        int ErrorCode { get; set; }
        string ErrorMessage { get; set; }
    }
}
