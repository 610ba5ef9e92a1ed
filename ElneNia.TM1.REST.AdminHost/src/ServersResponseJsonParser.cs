/*
 * Turns the JSON body of the admin server's Servers response into a list of IAdminServerEntry
 * objects. JsonConvert fills a Tm1ServersListResponse, whose "value" array holds Tm1ServerEntry
 * items, and each item is copied into an AdminServerEntry. Parse errors are logged and not
 * rethrown, so the caller gets an empty list for bad input. The parse time is logged at debug
 * level.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace ElneNia.TM1.REST.AdminHost
{
    /// <summary>
    /// Convenience class used to contain all the Admin API Parsing Logic.
    /// </summary>
    public static class ServersResponseJsonParser
    {
        /// <summary>
        /// Parses the response from the TM1 Admin Server's Servers endpoint.
        /// </summary>
        /// <param name="jsonToParse">The JSON to parse.</param>
        /// <param name="logger">An optional logger to record the exercise.</param>
        /// <returns>The parsed server entries.</returns>
        public static List<IAdminServerEntry> ParseTm1ServersListJson(string jsonToParse, ILogger logger)
        {
            Tm1ServersListResponse? result = null;
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            try
            {
                // If the body is the JSON literal null, result stays null and the steps below
                // yield an empty list.
                result = JsonConvert.DeserializeObject<Tm1ServersListResponse>(jsonToParse);
            }
            catch (ArgumentNullException)
            {
                logger.LogError(GeneralConstants.DefaultLoggerId, "Unable to parse null TM1 Admin Server response.");
            }
            catch (JsonReaderException)
            {
                // The raw body goes into the log, so a large response makes a large log line.
                logger.LogError(GeneralConstants.DefaultLoggerId, "Unable to parse invalid TM1 Admin Server response: " + jsonToParse);
            }
            catch (Exception e)
            {
                logger.LogError(GeneralConstants.DefaultLoggerId,
                                    "Error parsing TM1 Admin Server response: '" + jsonToParse
                                    + "'; Exception details: " + e.Message);
            }

            // The capacity is the entry count, or zero when parsing failed or the "value" array
            // was missing. For example, three entries give a capacity of 3.
            List<IAdminServerEntry> returnObject = new List<IAdminServerEntry>(result?.ServerEntries?.Count ?? 0);

            if (result?.ServerEntries != null)
            {
                // AdminServerEntry turns negative port numbers into zero, so an HTTPPortNumber of
                // -1 is stored as 0.
                returnObject.AddRange(result.ServerEntries.Select((server) => new AdminServerEntry(
                                                                        server.Name,
                                                                        server.IpAddress,
                                                                        server.IpAddressV6,
                                                                        server.PortNumber,
                                                                        server.ClientPortNumber,
                                                                        server.HttpPortNumber,
                                                                        server.UseSsl,
                                                                        server.AcceptingClients)));
            }

            stopwatch.Stop();
            logger.LogDebug(GeneralConstants.DefaultLoggerId,
                                    "Finished parsing TM1 Admin Server response. Parsed "
                                    + returnObject.Count + " items. Time taken (ms): " + stopwatch.ElapsedMilliseconds + ".");
            return returnObject;
        }
    }
}
