/*
 * An error code and message describing a failed REST call.
 */
namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public interface IRESTError
    {
        int ErrorCode { get; set; }
        string ErrorMessage { get; set; }
    }
}
