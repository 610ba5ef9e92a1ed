/*
 * Looks up directory users through Microsoft Graph. A given principal name fetches that user,
 * while an empty or whitespace name, like GetActiveUserAsync, returns the signed-in user. Graph
 * errors become plain Exceptions that carry the Graph error code and message, and other failures
 * are wrapped with their full text.
 */
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using ElneNia.SoltaRo.Plugin.Common.Application.Office365;

namespace ElneNia.SoltaRo.Plugin.Office365.Services.Graph;

public class GraphUsersClient : GraphClient
{
    public GraphUsersClient(IOffice365ServiceFactory office365ServiceFactory) : base(
        office365ServiceFactory)
    {
    }

    /// <summary>
    /// Called without arguments, this returns the signed-in user. GraphTeamsClient passes each chat
    /// address here to get the user id it binds into chat members.
    /// </summary>
    internal async Task<User> GetUserAsync(string principalName = "")
    {
        try
        {
            if (string.IsNullOrWhiteSpace(principalName))
            {
                return await Client.Me.GetAsync();
            }

            return await Client.Users[principalName].GetAsync();
        }
        catch (ODataError ex)
        {
            throw new Exception(
                $"SharePoint Graph -  Unable to get current user: {Environment.NewLine} Code: {ex.Error?.Code} {Environment.NewLine} Message: {ex.Error?.Message}");
        }
        catch (Exception ex)
        {
            throw new Exception($"SharePoint Graph Api: Error: {ex}");
        }
    }

    public async Task<User> GetActiveUserAsync()
    {
        try
        {
            return await Client.Me.GetAsync();
        }
        catch (ODataError ex)
        {
            throw new Exception(
                $"SharePoint Graph -  Unable to retrieve active user: {Environment.NewLine} Code: {ex.Error?.Code} {Environment.NewLine} Message: {ex.Error?.Message}");
        }
        catch (Exception ex)
        {
            throw new Exception($"SharePoint Graph Api: Error: {ex}");
        }
    }
}
