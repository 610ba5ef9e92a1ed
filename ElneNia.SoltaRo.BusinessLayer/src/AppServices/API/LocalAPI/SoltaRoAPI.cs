/*
 * Answers local API commands with anonymous objects whose Message property reports the outcome.
 * One running flag, set to true when the object is built, is shared by the commands. Stop clears
 * the flag and start sets it again. Ping replies "Pong" only while the flag is set and throws
 * otherwise.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Dynamic;
using System.Net.Mail;
using System.Runtime.Versioning;
using System.Security.Policy;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.API.LocalAPI;

public class SoltaRoAPI : ISoltaRoAPI
{
    private readonly ILogger _logger;
    /// <summary>
    /// Starts true, so ping succeeds even before any start command has run.
    /// </summary>
    bool _serverIsRunning = true;
    public SoltaRoAPI(IWorkspaceLocator workspaceLocator, ILogger<ISoltaRoAPI> logger = null)
    {
        // The logger parameter is optional and may arrive as null, so it goes through
        // GetLoggerOrDefault before being stored.
        _logger = LogUtils.GetLoggerOrDefault<ISoltaRoAPI>(logger);

        _logger.LogConstruction(this);
        
    }

    #region Q
    /// <summary>
    /// Returns a fixed object with a message and a staff list, reading no state.
    /// </summary>
    public object RunEggCommand()
    {
        return new
        {            
            Message = "SoltaRo is brought to you by your trusted friends at ElneNia!\n - *Alex Morgan *\n - *J.R.Lane *\n - *Sam Rivera *\n - *Casey Brook *\nThank you for your support!",
            Staff = new List<string>() {"Alex Morgan", "J.R.Lane", "Sam Rivera", "Casey Brook"},
        };
    }
    public object RunPingCommand(string data, string querystring)
    {
        // A plain Exception is thrown, so while stopped a caller gets a failure instead of a
        // reply.
        if (_serverIsRunning==false)
            throw new Exception("Server is stopped");
        else 
            return new
            {
                Message = "Pong",
            };
    }

    public object RunStartCommand(string data, string querystring)
    {
        _serverIsRunning = true;
        return new
        {
            Message = "Started",
        };
    }

    public object RunStopCommand(string data, string querystring)
    {
        // Ping calls throw from here on until the start command sets the flag again.
        _serverIsRunning = false;
        return new
        {
            Message = "Stopped",
        };
    }
    #endregion
}
