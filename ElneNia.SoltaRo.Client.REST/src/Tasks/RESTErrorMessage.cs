/*
 * Mutable holder of an error code and message, implementing IRESTError.
 */
namespace ElneNia.SoltaRo.Client.REST.Tasks
{
	public class RESTErrorMessage : IRESTError
    {
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }
}
