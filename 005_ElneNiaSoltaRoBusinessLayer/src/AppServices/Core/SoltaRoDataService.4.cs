using Cronos;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Concurrency;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Concurrency;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Configuration;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Metadata;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.StorageMetadata;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Temp;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Workspace;
using ElneNia.SoltaRo.BusinessLayer.AppServices.OLAP;
using ElneNia.SoltaRo.BusinessLayer.AppServices.OLAP.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Filters;
using ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Parameters;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Metadata;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Security;
using ElneNia.SoltaRo.BusinessLayer.Utils;
using ElneNia.SoltaRo.Framework.Data.Assets;
using ElneNia.SoltaRo.Framework.Data.Copilot;
using ElneNia.SoltaRo.Framework.Data.Data;
using ElneNia.SoltaRo.Framework.Data.Files;
using ElneNia.SoltaRo.Framework.Data.Journals;
using ElneNia.SoltaRo.Framework.Data.Metadata;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Database;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel.Validation;
using ElneNia.Toolkit.Aspose;
using ElneNia.Toolkit.Token;
using ElneNia.Toolkit.Utils;
using System.Data;
using System.Security.Claims;
using System.Text.RegularExpressions;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Security.Exceptions;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Scripting;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Enum;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Metadata.CubeComponents;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.DataSource;
using ElneNia.SoltaRo.Framework.Data.DataSource;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Metadata.Exceptions;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Status;
using ElneNia.SoltaRo.Framework.Data.Navigation;
using ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Elements;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Translations;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core
{
    #region Data Entries, Data Reads, & Member Validation

    /// <summary>
    /// NOTE: This partial file contains
    /// the following method groupings (in this order):
    /// 
    ///     1. Data Entries (Writes)
    ///     2. Data Reads
    ///     3. Member Validation (used by Data Entries & Reads)
    /// 
    /// We are NOT using explicit headers for these groupings, only
    /// line-separation between methods.
    /// </summary>

    public partial class SoltaRoDataService : ISoltaRoDataService
    {
        public async Task<JournalEntryDto> GetNewEntry(string cubeName, List<SessionElement> sessionElements)
        {
            try
            {
                var server = GetImpersonatingOrDefaultServer();
                var cubeConfig = await GetSoltaRoCube(cubeName);
                await VerifyCubeConfigurationAgainstOLAPServer(cubeConfig, server);

                var allDimensions = cubeConfig.Dimensions.ToList();
                // Only Entry dimensions are session dimensions that the caller must supply and
                // that are checked on the server; Line dimensions stay out of the header.
                var dimensions = allDimensions.Where(dimension => dimension.JEType == DimensionJournalEntryType.Entry).ToList();
                var lineDimensions = allDimensions.Where(dimension => dimension.JEType == DimensionJournalEntryType.Line).ToList();
                var columnDimensions = allDimensions.Where(dimension => dimension.JEType == DimensionJournalEntryType.Column).ToList();            
                
                // The header lists Entry dimensions first and then Column dimensions.
                var headerDimensions = dimensions.ToList();
                headerDimensions.AddRange(columnDimensions.ToList());

                var precisionThreshold = GeneralUtilities.GetJournalEntryPrecisionForJournals(cubeConfig.GetMetadata<CubeJEMetadata>().JEPrecision);
                // ToDictionary throws ArgumentException on a repeated dimension name, which the
                // parameter catch block below logs as an invalid request.
                var elementsLookup = sessionElements.ToDictionary(elem => elem.DimensionName, elem => elem.ElementName);
                ValidateSessionDimensionsInRequest(dimensions, sessionElements.ToDictionary(elem => elem.DimensionName, elem => elem.ElementName));

                var validatedMembersLookup = ValidateMemberList(server, dimensions, elementsLookup);
                // With the prefix-only flag off, this returns the full prefix, '/' and suffix
                // string.
                var entryNumber = GetEntryAutoGeneratedNumber(_sqlMetadataWrapper, cubeConfig, dimensions, validatedMembersLookup, false);
                var newEntry = new JournalEntryDto()
                {
                    Descriptor =
                    {
                        Description = "",
                        EntryNumber = entryNumber,
                        Group = "",
                        LastAuthor = _userSession.UserName,
                        LastUpdated = DateTime.Now,
                        Status = JournalEntryStatus.New
                    },
                    HeaderDimensionNames = headerDimensions.Select(dimension => dimension.Name).ToList(),
                    LineDimensionNames = lineDimensions.Select(dimension => dimension.Name).ToList(),
                    PrecisionThreshold = precisionThreshold,
                };

                // Every header dimension starts empty; only Entry dimensions get a validated
                // member name, so Column selections stay empty in a new entry.
                var headerSelections = headerDimensions.ToDictionary(dimension => dimension.Name, dimension => "");
                foreach (var lookup in validatedMembersLookup)
                {
                    if (headerSelections.ContainsKey(lookup.Key))
                    {
                        headerSelections[lookup.Key] = lookup.Value.Name;
                    }
                }

                newEntry.HeaderSelections = headerSelections;

                _logger.LogDebug($"Finished generating new SoltaRo Cube '{cubeName}' journal entry: {entryNumber}.");
                return newEntry;
            }
            catch (CubeDoesNotExistException)
            {
                _logger.LogError("The cube '" + cubeName + "' could not be found. Either it does not exist or it is not configured in SoltaRo.");
                throw;
            }
            catch (DimensionDoesNotExistException ex)
            {
                _logger.LogError(ex, "The specified dimension could not be found. Either it does not exist or it is not configured in SoltaRo.");
                throw;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException)
            {
                _logger.LogError(ex, "Encountered an error generating SoltaRo new journal entry for cube '" + cubeName + "' because one or more parameters is invalid.");
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Encountered an error generating new SoltaRo journal entry for cube '" + cubeName + "'.");
                throw;
            }
        }

        private void ValidateSessionDimensionsInRequest(List<DimensionModel> sessionDimensions, Dictionary<string, string> sessionElements)
        {
            // The count check runs first so a request with the right names plus extra ones fails
            // here; duplicate keys have already thrown when the dictionary was built.
            if (sessionDimensions.Count != sessionElements.Count)
            {
                throw new ArgumentException($"Wrong number of session elements specified. Expected: {sessionDimensions.Count}.");
            }

            var dimensionNames = sessionElements.Keys.ToList();
            var sessionDimensionNames = sessionDimensions.Select(dimension => dimension.Name).ToList();
            // Both differences use the shared comparer, so name matching follows its case rules
            // rather than plain ordinal equality.
            var invalidDimensions = dimensionNames.Except(sessionDimensionNames, _comparer).ToList();
            var missingDimensions = sessionDimensionNames.Except(dimensionNames, _comparer).ToList();

            if (invalidDimensions.Count > 0)
            {
                throw new ArgumentException("One or more dimensions specified are not session dimensions: " + string.Join(',', invalidDimensions));
            }

            if (missingDimensions.Count > 0)
            {
                throw new ArgumentException("One or more session dimensions were not specified: " + string.Join(',', missingDimensions));
            }
        }

        private string? GetJECodeAttribute(CubeModel cubeModel)
        {
            var jeMetadata = cubeModel.GetMetadata<CubeJEMetadata>();
            return jeMetadata.JECodeAttribute;
        }

        private JESuffixModel? GetJESuffix(CubeModel cubeModel)
        {
            var jeMetadata = cubeModel.GetMetadata<CubeJEMetadata>();

            if (!string.IsNullOrWhiteSpace(jeMetadata.SuffixDefinition))
            {
                // Lookup is by suffix name through the shared comparer; an unmatched definition
                // gives null, the same as no definition.
                var suffix = cubeModel.JESuffixes.FirstOrDefault(suffix => _comparer.Equals(suffix.Name, jeMetadata.SuffixDefinition));
                return suffix;
            }

            return null;
        }

        private JESuffixModel? GetICSuffix(CubeModel cubeModel)
        {
            var icElimsMetadata = cubeModel.GetMetadata<CubeICElimsMetadata>();

            if (!string.IsNullOrWhiteSpace(icElimsMetadata.SuffixDefinition))
            {
                var suffix = cubeModel.JESuffixes.FirstOrDefault(suffix => _comparer.Equals(suffix.Name, icElimsMetadata.SuffixDefinition));
                return suffix;
            }

            return null;
        }

        private string GetEntryAutoGeneratedNumber(IRelationalMetadataWrapper relationalMetadataWrapper, CubeModel cubeConfig, List<DimensionModel> sessionDimensions, Dictionary<string, SoltaRoMemberDto> sessionElements, bool getPrefixOnly)
        {
            var suffix = "";
            string? prefix = null;

            var jeCodeAttribute = GetJECodeAttribute(cubeConfig);
            if (!string.IsNullOrWhiteSpace(jeCodeAttribute))
            {
                foreach (var sessionDimension in sessionDimensions)
                {
                    var dimensionName = sessionDimension.Name;

                    if (sessionElements.TryGetValue(dimensionName, out var validatedMember))
                    {
                        if (validatedMember.AttributeValues.TryGetValue(jeCodeAttribute, out var attributeValue))
                        {
                            // Codes are joined with '-' in the order of the session dimensions,
                            // not the order of the request; a member without the attribute adds
                            // nothing, so two members with codes "US" and "FIN" give "US-FIN".
                            prefix = prefix == null ? attributeValue : prefix + '-' + attributeValue;
                        }
                    }
                }
            }

            // Returns null when the cube defines no suffix, in which case nothing follows the '/'.
            var randomSuffix = GetEntryAutoGenerateSuffix(cubeConfig);

            if (prefix != null)
            {
                // Entry numbers always contain '/', even with no prefix and no suffix: with prefix
                // "US-FIN" and suffix "007" the result is "US-FIN/007"; with neither it is just
                // "/".
                suffix = prefix + '/';
            }
            else
            {
                suffix = "/";
            }
            if (randomSuffix != null)
            {
                suffix += randomSuffix;
            }

            if (getPrefixOnly)
            {
                // The random suffix has already been drawn at this point but is discarded; the
                // prefix can be null here when no code attribute is configured or no member
                // carries it.
                return prefix;
            }

            return suffix;
        }

        private string GetEntryAutoGenerateSuffix(CubeModel cubeConfig)
        {
            var jeSuffix = GetJESuffix(cubeConfig);
            if (jeSuffix == null)
            {
                return null;
            }

            Random rand = new();
            // Doubled braces escape to literal braces, so a counter format of "000" yields the
            // composite format string "{0:000}".
            var suffixString = $"{{0:{jeSuffix.SuffixCounterFormat}}}";
            // The upper bound is ten times the format's character count, plus one to make it
            // inclusive; for a format of "0000" (length 4) the draw is 0 to 40, which is then
            // padded to "0000" through "0040".
            string result = string.Format(suffixString, rand.Next(10 * jeSuffix.SuffixCounterFormat.Length + 1));
            return result;
        }

        /// <summary>
        /// Validates the specified list of members with the OLAP server given the dimensions to validate against.
        /// </summary>
        /// <param name="server"> Server object to validate the members with. </param>
        /// <param name="dimensionsForValidation"> List of dimensions for validation. </param>
        /// <param name="membersToValidate"> List of members to validate. </param>
        /// <returns> A lookup containing the validated member dictionary, with their names and IDs key'd by the input
        /// dimension names. </returns>
        /// <exception cref="ArgumentException"> Thrown when a member could not be found. </exception>
        private Dictionary<string, SoltaRoMemberDto> ValidateMemberList(IOLAPServerConnection server, List<DimensionModel> dimensionsForValidation, Dictionary<string, string> membersToValidate)
        {
            _logger.LogDebug("Validating session dimension member list.");
            var validationQuery = membersToValidate.Select(memberLookup => new SoltaRoValidateMemberQueryDto()
            {
                DimensionName = memberLookup.Key,
                MemberName = memberLookup.Value,
                ReferenceId = memberLookup.Value
            }).ToList();

            var validatedMembersLookup = new Dictionary<string, SoltaRoMemberDto>(validationQuery.Count);

            // Every validated member is added keyed by dimension name, so the server answer must
            // hold at most one result per dimension or Add throws.
            var validatedMembers = server.ValidateOLAPMemberNames(validationQuery, dimensionsForValidation, true, true);

            foreach (var validatedMember in validatedMembers)
            {
                // The first invalid member ends validation with ArgumentException; members after
                // it are not checked.
                if (!validatedMember.IsValid)
                {
                    var errorMessage = $"Failed fo find specified element: [{validatedMember.DimensionName}].[{validatedMember.OriginalReferenceId}]";
                    _logger.LogError(errorMessage);

                    throw new ArgumentException(errorMessage);
                }

                validatedMembersLookup.Add(validatedMember.DimensionName, validatedMember.ValidatedMember);
            }

            _logger.LogDebug("Finished validating session dimension member list.");
            return validatedMembersLookup;
        }

        public async Task<JournalEntryDto> SaveEntry(string cubeName, JournalEntryDto entry)
        {
            var cubeConfig = await GetSoltaRoCube(cubeName);
            var server = GetImpersonatingOrDefaultServer();

            // The active user is registered before the status check, so a save that is rejected
            // still leaves the user row in place.
            AddActiveUserToSqlDB();

            var existingDescriptor = await TryGetExistingDescriptor(cubeName, entry.Descriptor.EntryNumber);

            // Only entries that are Unposted, Locked, AutoLocked or New may be overwritten; any
            // other stored status stops the save before the entry is changed. A missing descriptor
            // counts as a new entry and is allowed.
            if (existingDescriptor != null && existingDescriptor.Status != JournalEntryStatus.Unposted
                && existingDescriptor.Status != JournalEntryStatus.Locked && existingDescriptor.Status != JournalEntryStatus.AutoLocked
                && existingDescriptor.Status != JournalEntryStatus.New)
            {
                var error = $"Cannot save the entry because its current status doesn't allow further changes: {existingDescriptor.Status}.";
                _logger.LogError(error);
                throw new Exception(error);
            }

            var prepareOptions = new JournalEntryPrepareOptions()
            {
                IncludeAttributesInValidatedMembers = true,
                PrepareForReturn = false,
                PrepareForUnpost = true,
                ValidateMembersAgainstSubset = true,
            };

            // The entry is always stored as Unposted, whatever status the caller sent.
            entry.Descriptor.Status = JournalEntryStatus.Unposted;
            entry.Descriptor.LastAuthor = _userSession.UserName;
            entry.Descriptor.LastUpdated = DateTime.Now;
            // A batch id already stored on the existing entry takes precedence over the one sent
            // by the client.
            entry.Descriptor.IntercoBatchId = existingDescriptor?.IntercoBatchId ?? entry.Descriptor.IntercoBatchId;

            var preparedEntry = PrepareEntry(entry);

            // A null prepared entry is handled the same way as an invalid one; the reason is
            // logged but not included in the thrown message.
            if (preparedEntry == null || preparedEntry.IsInvalid)
            {
                _logger.LogError("Could not save the specified entry '" + entry.Descriptor.EntryNumber + "'. Reason: " + preparedEntry?.IsInvalidReason);
                throw new Exception("Could not save the specified entry '" + entry.Descriptor.EntryNumber + "'.");
            }

            _logger.LogError("Saving the specified entry '" + entry.Descriptor.EntryNumber + "' in the database...");
            _sqlMetadataWrapper.PutEntry(cubeName, entry, _userSession.UserName);
            _logger.LogError("Saved the specified entry '" + entry.Descriptor.EntryNumber + "' in the database.");

            // This flag is set after the options object was built and is not passed to
            // PrepareEntry here.
            prepareOptions.PrepareForReturn = true;
            var resultEntry = PrepareEntry(entry);

            return resultEntry;
        }

        /// <summary>
        /// Attempts to get the existing descriptor for the entry number.
        /// </summary>
        private async Task<JournalEntryDescriptorDto?> TryGetExistingDescriptor(string cubeName, string entryNumber)
        {
            try
            {
                // Entries that are Deleted or Unposted are filtered out, so only descriptors in
                // other statuses can come back from this lookup.
                var filters = new List<IJournalEntryFilter>(3)
                {
                        new EntryNumberFilter()
                        {
                            FilterOption = JournalEntryFilterOption.Equals,
                            FilterParameter1 = entryNumber
                        },
                        new EntryStatusFilter()
                        {
                            FilterOption = JournalEntryFilterOption.DoesNotContain,
                            FilterParameter1 = JournalEntryStatus.Deleted.ToString(),
                        },
                         new EntryStatusFilter()
                        {
                            FilterOption = JournalEntryFilterOption.DoesNotContain,
                            FilterParameter1 = JournalEntryStatus.Unposted.ToString(),
                        },
                };
                var scandSortOption = new JournalEntrySortOption()
                {
                    SortAscending = true,
                    SortType = JournalEntrySortType.LastAuthor,
                };
                // When several descriptors share the entry number, the first after sorting by last
                // author ascending is used.
                var existingDescriptors = await GetJournalDescriptors(cubeName, filters, scandSortOption);

                if (existingDescriptors.Count == 0)
                {
                    return null;
                }

                var existingDescriptor = existingDescriptors[0];

                if (existingDescriptor == null)
                {
                    return null;
                }

                // A Locked or AutoLocked match is reported as not found, so for those the caller's
                // status check never sees the lock.
                if (existingDescriptor.Status != JournalEntryStatus.Locked && existingDescriptor.Status != JournalEntryStatus.AutoLocked)
                {
                    return existingDescriptor;
                }                

                return null;
            }
            catch
            {
                return null;
            }
        }

        private void AddActiveUserToSqlDB()
        {
            var activeUserId = GetActiveUserId();

            // Only users not yet known are inserted; the same id is used for display, application
            // and relational names, and both admin flags start false.
            if (!_sqlMetadataWrapper.SoltaRoUserExists(activeUserId))
            {
                var newUser = new SoltaRoUserDto()
                {
                    DisplayName = activeUserId,
                    SoltaRoUserName = activeUserId,
                    IsActive = true,
                    RelationalUserName = activeUserId,
                    OLAPUserName = GetImpersonatingUser(),
                    OLAPAccountExists = true,
                    IsOLAPAdministrator = false,
                    IsSoltaRoAdministrator = false,
                };

                _sqlMetadataWrapper.AddSoltaRoUser(newUser);
            }
        }
    }
    #endregion
}
