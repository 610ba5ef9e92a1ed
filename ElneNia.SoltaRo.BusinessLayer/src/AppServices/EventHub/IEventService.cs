/*
 * Declares a disposable message service that is started with a client prefix, with or without a
 * settings repository, and ended with Stop. IsConnected and OnConnectionChange report the
 * connection, and received messages carry filter, type, workspace, execution id and text.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub
{
    public delegate void OnMessageReceivedEventHandler(string messageFilter, string messageType, string workspaceId, string executionId, string messageText);

    public interface IEventService : IDisposable
    {
        event OnMessageReceivedEventHandler? OnMessageReceived;
        event Action<string>? OnConnectionChange;

        bool IsConnected { get; }

        Task Start(string clientPrefix, ElneNia.SoltaRo.Plugin.Common.Application.Settings.ISettingsRepositoryService settingsRepositoryService);
        Task Start(string clientPrefix);
        Task Stop();

        Task IssueMessage(string messageFilter, string messageType, string workspaceId, string executionId, string messageText);
    }
}
