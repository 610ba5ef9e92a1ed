/*
 * Automation action that calls a configured URL with an HTTP GET and returns the response body as
 * its result. The URL is copied from the save model when the action is built and copied back by
 * ToSaveModel, so changes to WebhookUrl persist only through that round trip.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Actions.WebHook
{
    public class WebHookAction : IDataCollectionAction
    {
        public WebHookAction(WebHookActionSaveModel saveModel)
        {
            WebhookUrl = saveModel.WebhookUrl;
        }

        public string ActionTypeId => WebHookActionSaveModel.StaticActionTypeId;

        public string WebhookUrl { get; set; }

        public IActionSaveModel ToSaveModel()
        {
            return new WebHookActionSaveModel()
            {
                WebhookUrl = WebhookUrl
            };
        }

        public async Task<IActionResultInfo> ExecuteAction(ITriggerContextInfo contextInfo, IServiceProvider serviceProvider, ILogger logger)
        {
            // A null or empty URL stops the run with an exception before any HTTP client is
            // created.
            if (string.IsNullOrEmpty(WebhookUrl))
            {
                throw new Exception("Webhook URL is not set");
            }

            var harFactory = serviceProvider.GetRequiredService<ICWHarLoggingFactory>();
            harFactory.LoggerName = "WebhookCaller";
            // The client is built on the HAR logging factory's handler, named for this caller, so
            // the request passes through that handler; the client is disposed when the method
            // ends.
            using var client = new HttpClient(harFactory.GetDelegatingHandler());

            // new Uri throws on a malformed or relative URL, and GetStringAsync throws on a
            // non-success status code, so either failure propagates out of the action.
            var data = await client.GetStringAsync(new Uri(WebhookUrl));

            return new WebHookActionResultInfo()
            {
                ResponseData = data,
            };
        }
    }
}
