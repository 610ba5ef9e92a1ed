/*
 * Contract for the cloud hub client: callbacks for closure and inbound messages, a connection
 * check, replies keyed by message id, and disposal through IDisposable.
 */
using System;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.API.Cloud
{
    public interface ICloudAPIService : IDisposable
    {
        Action OnConnectionClosed { get; set; }
        Action<string, string, string, string> OnMessageReceived { get; set; }
        Task CheckConnection();
        void SendResult(string msgid, string result);
        void SendError(string msgid, string result);
        bool Connected { get; }
        void ForceDisconnect();
    }
}
