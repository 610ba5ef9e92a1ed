/*
 * Part of the data service that checks which intercompany elimination hierarchies exist as members
 * of a cube's company dimension, and forwards one named customer event as a connection-change
 * notification. It also validates the Planning Analytics and SQL connections by blocking on their
 * async tests, and removes its repository event handler on disposal. The remaining helpers support
 * journal entries: formatting common elimination parents as text, writing failures into an update
 * result, preparing a single entry through the batch path, and stamping and saving an entry. The
 * journal helpers work on DTOs supplied by the caller and change them in place.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Metadata;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Metadata;
using ElneNia.SoltaRo.Framework.Data.Data;
using ElneNia.SoltaRo.Framework.Data.Interco;
using ElneNia.SoltaRo.Framework.Data.Journals;
using ElneNia.SoltaRo.Plugin.SQL.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core
{
    public partial class SoltaRoDataService : ISoltaRoDataService, IDisposable
    {
        /// <summary>
        /// Static, so every instance of the service shares this one value.
        /// </summary>
        public static string PAConnectionId = "Planning Analytics";

        /// <summary>
        /// Returns one DTO per configured elimination hierarchy, in configuration order, whether or
        /// not the member exists on the server.
        /// </summary>
        public async Task<List<IntercoConsolidationNodeDto>> GetIntercoNodes(string cubeName)
        {
            // Runs before any configuration check, so the active user is recorded even when the
            // method later throws.
            AddActiveUserToSqlDB();

            var cubeConfig =  await GetSoltaRoCube(cubeName);

            if (!cubeConfig.IsICElimsEnabled)
            {
                throw new CubeConfigurationInvalidException(
                    $"Intercompany eliminations are not enabled for this cube. Please contact your administrator.");
            }

            List<DimensionModel> dimensions = cubeConfig.Dimensions.ToList();

            CompanyDimensionMetadata companyDimensionSettings = cubeConfig.GetMetadata<CompanyDimensionMetadata>();
            string companyDimension = companyDimensionSettings.DimensionName;

            // Matching uses _comparer, so whether case is ignored depends on that comparer; a
            // missing dimension aborts the call before any server lookup.
            if (!dimensions.Any(dimension => this._comparer.Equals(dimension.Name, companyDimension)))
            {
                throw new CubeConfigurationInvalidException(
                    $"The specified company dimension '{companyDimension}' does not exist in the cube '{cubeConfig.Name}'.");
            }

            var hierarchies = cubeConfig.ElimsHierarchies;
            // Sized to the hierarchy count because each loop pass adds exactly one entry.
            var result = new List<IntercoConsolidationNodeDto>(hierarchies.Count);
            var server = GetImpersonatingOrDefaultServer();

            foreach (var hierarchy in hierarchies)
            {
                try
                {
                    // The hierarchy name is looked up as a member of the company dimension;
                    // attributes are left out because only the names are used.
                    var response = server.GetSingleOLAPDimensionMember(
                        companyDimension, 
                        hierarchy.Name, 
                        includeAttributesInOutput: false);

                    // For a found member, the names come from the server rather than from the
                    // configuration.
                    result.Add(
                        new IntercoConsolidationNodeDto
                        {
                            MemberName = response.Name,
                            FriendlyName = response.DisplayName,
                            Exists = true,
                            IsValid = true
                        });
                }
                catch (ElementDoesNotExistException)
                {
                    // A missing member still yields an entry built from the configured names,
                    // flagged false. Any other exception aborts the whole list; for example, with
                    // three hierarchies where only the second is missing, the result has three
                    // entries and only the middle one has Exists false.
                    result.Add(
                        new IntercoConsolidationNodeDto
                        {
                            MemberName = hierarchy.Name,
                            FriendlyName = hierarchy.DisplayName,
                            Exists = false,
                            IsValid = false
                        });
                }
            }

            return result;
        }

        private void OnCustomerEventServiceOnOnInvokeEvent(string eventName, string args)
        {
            // Ordinal, case-sensitive match on the event name; any other event is ignored.
            if (eventName == "ISoltaRoDataService.OnConnectionsChanged")
            {
                // The null-conditional call makes the event a no-op when nothing is subscribed.
                OnConnectionsChanged?.Invoke();
            }
        }

        #region Private Methods
        // These are PA/SQLServer Specific checks.
        private void ValidatePAConnection(string impersonateAsUser = null)
        {
             TM1StoredImpersonatingConnection connection = GetPAConnection();

            // The configuration check runs first, so an invalid connection throws before any
            // network test is attempted.
            connection.CheckThrowValid();

            // Runs the async test on the thread pool and blocks until it finishes; GetResult
            // rethrows the test's own exception rather than an AggregateException. A null
            // impersonateAsUser is passed straight through.
            Task.Run(
                async () => await connection.TestConnection(_logger, _harLoggingFactory, impersonateAsUser))
                .ConfigureAwait(false).GetAwaiter().GetResult();
        }

        private void ValidateSqlConnection()
        {
            SqlNativeStoredConnection connection = GetSqlConnection();

            connection.CheckThrowValid();

            // Same blocking pattern as the PA check, but with no impersonation argument.
            Task.Run(
                async () => await connection.TestConnection(_logger, _harLoggingFactory))
                .ConfigureAwait(false).GetAwaiter().GetResult();
        }

        #endregion Private Methods

        #region IDisposable implementation
        public void Dispose()
        {
            Dispose(true);
            // Nothing is left for a finalizer to do once Dispose has run.
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing.
            if (!_disposed)
            {
                if (disposing)
                {
                    // Removing the handler stops the repository's event from keeping a reference
                    // to this service.
                    _datasourceRepositoryService.OnConnectionsChanged -= OnConnectionsChange;
                }

                _disposed = true;
            }
        }
        #endregion IDisposable implementation

        /// <summary>
        /// Produces one block per company pair: a header, a "Common Parents:" line, one bullet per
        /// parent and a blank line. An empty dictionary returns an empty string.
        /// </summary>
        private string FormatCommonEliminationCompanyParents(Dictionary<string, List<SoltaRoMemberDto>> commonEliminationCompanyParents)
        {
            var stringBuilder = new System.Text.StringBuilder();

            foreach (var entry in commonEliminationCompanyParents)
            {
                stringBuilder.AppendLine($"Company Pair: {entry.Key}");
                stringBuilder.AppendLine("Common Parents:");

                foreach (var parent in entry.Value)
                {
                    stringBuilder.AppendLine($"- {parent.Name} (DisplayName: {parent.DisplayName}, Level: {parent.Level})");
                }

                stringBuilder.AppendLine();
            }

            return stringBuilder.ToString();
        }



        /// <summary>
        /// Mutates the caller's result in place, clearing the descriptor and embedding the entry
        /// number, the action's display name and the exception message in the error.
        /// </summary>
        internal static void HandleUpdateEntryActionError(
            Exception exception,
            string entryNumber,
            JournalEntryAction action,
            JournalEntryUpdateResultDto responseMessage)
        {
            responseMessage.NewEntryDescriptor = null;
            responseMessage.UpdateResult = false;
            responseMessage.UpdateErrorMessage =
                $"The specified entry '{entryNumber}' action '{action.GetDisplayName()}' failed:  {exception.Message}.";
        }

        /// <summary>
        /// Same failure marking, but the caller's message is stored verbatim.
        /// </summary>
        internal static void HandleUpdateEntryError(
            string message,
            JournalEntryUpdateResultDto responseMessage)
        {
            responseMessage.NewEntryDescriptor = null;
            responseMessage.UpdateResult = false;
            responseMessage.UpdateErrorMessage = message;
        }

        
        private JournalEntryDto PrepareSingleEntry(
            JournalEntryDto entryToPrepare,
            CubeModel cubeConfig,
            IOLAPServerConnection server,
            JournalEntryPrepareOptions prepareOptions)
        {
            // Wraps the entry in a one-item list to reuse the batch preparation; the result is
            // null if no prepared entry comes back.
            var entriesToPrepare = new List<JournalEntryDto>(1);
            entriesToPrepare.Add(entryToPrepare);

            var preparedEntries = PrepareEntries(cubeConfig, server, entriesToPrepare, prepareOptions);

            return preparedEntries.Entries.FirstOrDefault();
        }

        private void SaveEntry(JournalEntryDto entry, string cubeName)
        {
            try
            {
                // Local time is used, and the stamps stay on the entry object even if the save
                // below fails.
                entry.Descriptor.LastUpdated = DateTime.Now;
                entry.Descriptor.LastAuthor = GetActiveUserId();

                _sqlMetadataWrapper.PutEntry(cubeName, entry, _userSession.UserName);

                _logger.LogDebug(
                    $"Saving SoltaRo Cube '{cubeName}' journal entry '{entry.Descriptor.EntryNumber}' completed successfully.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    $"Encountered an error saving SoltaRo journal entry '{entry.Descriptor.EntryNumber}' for cube '{cubeName}'.");
                // A bare throw keeps the original stack trace after logging.
                throw;
            }
        }
    }
}
