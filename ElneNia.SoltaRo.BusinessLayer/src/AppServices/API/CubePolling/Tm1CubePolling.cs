/*
 * Reads one server's queued-jobs view and turns its ready rows into job items. QueuedJobs connects
 * lazily through GetMetadataWrapper and reconnects when the connection test reports a lost
 * connection. It then checks the header row with HasAllExpectedMeasures, collects the ready rows,
 * and deletes every data row's key so that each row is read only once. If the server lacks the
 * polling objects, polling is switched off for the life of this instance and later calls return an
 * empty list. Dispose disconnects the control server.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.TM1.Services.API;
using ElneNia.TM1.REST.Server;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.API.CubePolling
{
    public class Tm1CubePolling : IDisposable
    {
        private readonly TM1StoredConnection _connection;

        public string ServerName { get; set; }

        private ITM1MetadataWrapper _metadataWrapper;

        /// <summary>
        /// Only ever set to false, by GetMetadataWrapper when the polling objects are missing.
        /// </summary>
        private bool _pollingEnabled = true;

        private readonly ILogger _logger;

        private readonly ICWHarLoggingFactory _harLoggingFactory;
        private IServer _controlServer;

        public Tm1CubePolling(TM1StoredConnection connection, ILogger logger, ICWHarLoggingFactory harLoggingFactory)
        {
            _connection = connection;
            _logger = logger;
            _harLoggingFactory = harLoggingFactory;
            ServerName = connection.System;
        }

        public List<Tm1CubePollingItem> QueuedJobs(string workspaceName)
        {
            if (!_pollingEnabled)
            {
                return new List<Tm1CubePollingItem>();
            }

            if (_metadataWrapper == null)
            {
                GetMetadataWrapper();
            }

            // GetMetadataWrapper logs and swallows its errors, so a failed first connection shows
            // up here as a null wrapper.
            if (_metadataWrapper == null)
            {
                throw new Exception("Failed to connect to Planning Analytics");
            }

            try
            {
                _metadataWrapper.TestConnection();
            }
            catch (TM1NotConnectedException)
            {
                GetMetadataWrapper();
            }

            var queue = new List<Tm1CubePollingItem>();
            var view = _metadataWrapper.GetQueuedJobs(workspaceName);
            if (view == null)
            {
                _logger.LogWarning("Unable to retrieve Queued Jobs view from TM1: View is null");
                return queue;
            }

            const string servers = "Servers";
            const string notificationList = "Notification List";
            const string parameters = "Parameters";
            const string readyToRun = "ReadyToRun";
            // Returns true or throws an exception naming the missing measure, which the caller
            // logs for this server.
            if (!HasAllExpectedMeasures([servers, notificationList, parameters, readyToRun], view))
            {
                return queue;
            }

            // Row 0 is the header of measure names, so data starts at row 1. Cells are read by
            // fixed column position (0 key, 1 Servers, 2 Parameters, 3 Notification List, 4
            // ReadyToRun), so the view must keep that order even though only the names are
            // checked.
            var length = view.GetLength(0);
            var refreshKeys = new List<string>();
            for (var i = 1; i < length; i++)
            {
                // A value that fails to parse leaves 0, so the row counts as not ready. Example:
                // ReadyToRun values of 1, 0 and x queue only the first row, yet all three keys are
                // deleted.
                int.TryParse(view[i, 4, 1].ToString(), out var readyToRunInt);
                if (readyToRunInt != 0)
                {
                    refreshKeys.Add(view[i, 0, 1].ToString());
                    queue.Add(new Tm1CubePollingItem
                    {
                        ServerList = view[i, 1, 1].ToString(), Parameters = view[i, 2, 1].ToString(),
                        NotificationList = view[i, 3, 1].ToString()
                    });
                }

                // Ready rows already added their key above, so each key is deleted once.
                else
                {
                    refreshKeys.Add(view[i, 0, 1].ToString());
                }
            }

            try
            {
                // A failed delete is logged and the jobs are still returned; keys after the
                // failing one stay, and their ready rows are read again next time.
                foreach (var key in refreshKeys)
                    _metadataWrapper.DeleteElement("}SoltaRo__Queued Job Id", key);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Unable to clear dequeued jobs.");
            }

            _logger.LogInformation($"{queue.Count} in Job Queue Cube ({_connection.System}).");

            return queue;
        }

        private void GetMetadataWrapper()
        {
            try
            {
                _controlServer = _connection.Connect(ConnectionTypeEnum.RestApi, _logger, _harLoggingFactory);
                _metadataWrapper = new NativeRestTM1MetadataWrapper(_controlServer);
                // Without the polling objects the connection is closed and never retried for this
                // instance, because QueuedJobs checks _pollingEnabled first.
                if (!_metadataWrapper.DoSoltaRoPollingObjectsExist())
                {
                    _pollingEnabled = false;
                    try
                    {
                        _controlServer.Disconnect();
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error loading model cache for " + _connection.System);
            }
        }

        public static bool HasAllExpectedMeasures(string[] measures, object[,,] viewData)
        {
            int rows = viewData.GetLength(0);
            // An empty view passes, since it has no header to check.
            if (rows == 0)
                return true;

            ISet<string> measureSet = new HashSet<string>();
            int columns = viewData.GetLength(1);
            for (var i = 0; i < columns; i++)
            {
                measureSet.Add(viewData[0, i, 1].ToString());
            }

            foreach (string measure in measures)
            {
                if (!measureSet.Contains(measure))
                {
                    var msg = "Measure " + measure + " not found in view data.";
                    var suggestion = " Please add it to appropriate cube.";
                    throw new Exception(msg + suggestion);
                }
            }

            return true;
        }

        public void Dispose()
        {
            try
            {
                _controlServer?.Disconnect();
            }
            catch
            {
                // ignored
            }
        }
    }

    /// <summary>
    /// Filled from one ready row of the queued-jobs view.
    /// </summary>
    public class Tm1CubePollingItem
    {
        public string ServerList { get; set; }
        public string NotificationList { get; set; }
        public string Parameters { get; set; }
    }
}
