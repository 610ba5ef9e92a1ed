/*
 * Lists the commands of the local API, each returning an untyped result object. Only RunRunCommand
 * is asynchronous, and RunEggCommand is the only one that takes no data or query string.
 */
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.API.LocalAPI
{
    public interface ISoltaRoAPI
    {
        object RunStatusCommand(string data, string querystring);
        object RunCancelCommand(string data, string querystring);
        object RunEggCommand();
        object RunPingCommand(string data, string querystring);
        Task<object> RunRunCommand(string data, string querystring);
        object RunListCommand(string data, string querystring);
        object RunStartCommand(string data, string querystring);
        object RunStopCommand(string data, string querystring);
    }
}
