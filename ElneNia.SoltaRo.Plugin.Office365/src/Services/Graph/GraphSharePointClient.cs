/*
 * Checks that a SharePoint site exists by turning an absolute URL into a Graph site key and
 * requesting that site. Any failure, whether from parsing the URL or from the Graph call, is
 * rethrown as a plain exception carrying the error text, so callers get true or an exception,
 * never false.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.Office365;
using System;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.Plugin.Office365.Services.Graph
{
    public class GraphSharePointClient : GraphClient
    {
        private readonly ILogger _logger;

        public GraphSharePointClient(IOffice365ServiceFactory office365ServiceFactory, ILogger logger) : base(office365ServiceFactory)
        {
            _logger = logger;
        }

        public async Task<bool> CheckSiteFolderExists(string absolutePath)
        {
            try
            {
                // A relative or malformed path throws here and is wrapped by the general catch
                // below.
                Uri uri = new Uri(absolutePath);
                _logger.LogInformation("SharePoint Absolute Path: " + absolutePath);

                _logger.LogInformation("SharePoint URI LocalPath: " + uri.LocalPath);

                _logger.LogInformation("SharePoint URI Host: " + uri.Host);

                await this.Client.Sites[uri.Host + ":" + uri.LocalPath].GetAsync();
            }
            catch (Microsoft.Graph.Models.ODataErrors.ODataError e)
            {
                // Graph errors may lack an Error object, so code and message can print empty.
                throw new Exception($"SharePoint Graph -  Unable to retrieve site: {Environment.NewLine} Code: {e.Error?.Code} {Environment.NewLine} Message: {e.Error?.Message}");
            }
            catch (Exception e)
            {
                throw new Exception("SharePoint Graph -  Unable to retrieve site: " + Environment.NewLine + " " + e.Message);
            }

            return true;
        }

    }
}
