/*
 * Reports the outcome of running a process as a success flag and an error message. Only this
 * assembly can create one, and its values cannot be changed from outside the class.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElneNia.TM1.REST.Server
{
    public class ProcessExecuteResponse
    {
        private ProcessExecuteResponse()
        {

        }

        internal ProcessExecuteResponse(bool success, string errorMessage)
            : this()
        {
            Succeeded = success;
            ErrorMessage = errorMessage;
        }

        public bool Succeeded { get; private set; }

        public string ErrorMessage { get; private set; }
    }
}
