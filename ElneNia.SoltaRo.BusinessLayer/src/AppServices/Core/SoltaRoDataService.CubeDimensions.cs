/*
 * Serves cube dimension members, member validation and journal entry descriptors for the data
 * service. Every public path first picks an OLAP server connection and then checks the cube
 * against the SoltaRo configuration and the TM1 server before it queries anything.
 * GetImpersonatingOrDefaultServer chooses the connection: the session user is mapped through the
 * permission sets to a PA user. That user is impersonated only when it differs from the default
 * connection's user and is not a full administrator; otherwise the default connection is used.
 * Member data comes from the OLAP server, while filter item names and journal descriptors come
 * from the SQL metadata wrapper.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.JSInterop;
using Newtonsoft.Json;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Attributes;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Metadata;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Types;
using ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession;
using ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Filters;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Metadata;
using ElneNia.SoltaRo.Framework.Data;
using ElneNia.SoltaRo.Framework.Data.Data;
using ElneNia.SoltaRo.Framework.Data.Journals;
using ElneNia.SoltaRo.Plugin.Common;
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;
using ElneNia.SoltaRo.Plugin.Office365;
using ElneNia.SoltaRo.Web.Common.Utils;
using ElneNia.TM1.REST.Server;
using ElneNia.Toolkit.Utils;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core
{
    public partial class SoltaRoDataService : ISoltaRoDataService, IDisposable
    {
        #region Cube dimensions

        /// <summary>
        /// Builds the journal filter list from the member names held in SQL metadata. Each name
        /// gets its OLAP display name when the dimension has a member with that name, so the SQL
        /// list decides which entries appear and OLAP only supplies labels. Errors are logged by
        /// category and rethrown unchanged.
        /// </summary>
        public async Task<List<SoltaRoFilterMemberDto>> GetCubeDimensionMembersForFilters(string cubeName, string dimensionName)
        {
            _logger.LogDebug(
                $"Retrieving requested SoltaRo Cube '{cubeName}' dimension '{dimensionName}' member names for journal filters.");

            string subsetName = null;
            var listToReturn = new List<SoltaRoFilterMemberDto>(0);

            try
            {
                var server = GetImpersonatingOrDefaultServer();
                var cube = await GetCubeModel(cubeName);
                await VerifyCubeConfigurationAgainstOLAPServer(cube, server);
                // Throws ArgumentException when the dimension is not configured for the cube; the
                // second catch below logs that as a missing cube or dimension.
                var dim = GetSoltaRoCubeDimension(cube, dimensionName);
                //// For the GL Movements filters we need the DB member name which is different than the COR name.

                List<string> memberList = _sqlMetadataWrapper.GetSoltaRoCubeDimensionFilterItems(cube.Name, dim.Name);

                // SubsetAliasOverride from the journal metadata chooses the alias that supplies
                // each member's DisplayName.
                var metadata = dim.GetMetadata<DimensionJEMetadata>();
                // With FilterType None, every member of the dimension is requested, so the lookup
                // below can cover any name the SQL list contains.
                var members = await GetCubeDimensionMembers(cubeName, dimensionName, new SoltaRoMemberSetQueryDto
                {
                    DisplayAlias = metadata.SubsetAliasOverride,
                    FilterOption = new SoltaRoMemberFilterOptionDto
                    {
                        FilterType = MemberFilterType.None,
                        FilterParameter = null
                    },
                    SortOption = new SoltaRoMemberSortOptionDto
                    {
                        SortAscending = true,
                        SortType = MemberSortType.Alphabetical
                    }
                });

                // Keys are OLAP member names. A repeated name would make ToDictionary throw
                // ArgumentException, which the second catch logs as a missing cube or dimension.
                var pairs = members.ToDictionary(member => member.Name, member => member.DisplayName);
                foreach (var member in memberList)
                {
                    // Falls back to the raw name. For example, SQL name "4000" with an OLAP
                    // display "4000 - Revenue" becomes DisplayName "4000 - Revenue"; if OLAP has
                    // no "4000", DisplayName stays "4000".
                    var displayName = member;

                    if (pairs.TryGetValue(member, out var output))
                    {
                        displayName = output;
                    }

                    listToReturn.Add(new SoltaRoFilterMemberDto { Name = member, DisplayName = displayName });
                }
                
                _logger.LogDebug($"Finished retrieving requested SoltaRo Cube '{cubeName}' dimension '{dimensionName}' member names for journal filters.");
            }
            catch (SubsetDoesNotExistException)
            {
                _logger.LogError(
                    $"The subset '{subsetName}' for dimension '{dimensionName}' could not be found.");
                throw;
            }
            catch (Exception ex) when (ex is ArgumentException or RESTResponseException or DimensionDoesNotExistException)
            {
                _logger.LogError(
                    $"The cube '{cubeName}' or dimension name '{dimensionName}' could not be found. Either it does not exist or it is not configured in SoltaRo.");
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                _logger.LogError(ex,
                    $"Encountered an error retrieving SoltaRo cube '{cubeName}' and dimension '{dimensionName}' members.");
                throw;
            }

            // The final order is by display name, so neither the order of the SQL list nor the
            // alphabetical OLAP sort requested above survives.
            return listToReturn.OrderBy(x => x.DisplayName).ToList();
        }
        /// <summary>
        /// Any exception from the single-member lookup is swallowed, so a null result can mean
        /// either that the member is missing or that the call failed.
        /// </summary>
        private SoltaRoMemberDto TryGetOLAPMember(IOLAPServerConnection server, string dimensionName, string memberName)
        {
            SoltaRoMemberDto member = null;
            try
            {
                member = server.GetSingleOLAPDimensionMember(dimensionName, memberName,
                    true);
            }
            catch {}

            return member;
        }

        /// <summary>
        /// Returns the members of the subset named in the dimension's journal metadata, unsorted,
        /// labelled with the subset alias override and with attributes included (the last
        /// argument). The connection and cube checks run first, as in the filter variant.
        /// </summary>
        public async Task<List<SoltaRoMemberDto>> GetCubeDimensionMembersForJournals(string cubeName, string dimensionName)
        {
            _logger.LogDebug(
                $"Retrieving requested SoltaRo Cube '{cubeName}' dimension '{dimensionName}' member names for journals.");

            string subsetName = null;

            try
            {
                var server = GetImpersonatingOrDefaultServer();
                var cube = await GetCubeModel(cubeName);
                await VerifyCubeConfigurationAgainstOLAPServer(cube, server);
                var dimMetadata = GetSoltaRoCubeDimension(cube, dimensionName).GetMetadata<DimensionJEMetadata>();
                // Assigned before the server call so the SubsetDoesNotExistException handler can
                // name the subset in its log message.
                subsetName = dimMetadata.Subset;
                var memberNames = server.GetOLAPDimensionMemberNames(dimensionName, dimMetadata.SubsetAliasOverride,
                        MemberFilterType.Subset, subsetName, MemberSortType.None, false, true);

                _logger.LogDebug(
                    $"Finished retrieving requested SoltaRo Cube '{cubeName}' dimension '{dimensionName}' member names for journal entries.");

                return memberNames;
            }
            catch (SubsetDoesNotExistException)
            {
                _logger.LogError(
                    $"The subset '{subsetName}' for dimension '{dimensionName}' could not be found.");
                throw;
            }
            catch (Exception ex) when (ex is ArgumentException or RESTResponseException or DimensionDoesNotExistException)
            {
                _logger.LogError(
                    $"The cube '{cubeName}' or dimension name '{dimensionName}' could not be found. Either it does not exist or it is not configured in SoltaRo.");
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                _logger.LogError(ex,
                    $"Encountered an error retrieving SoltaRo cube '{cubeName}' and dimension '{dimensionName}' members.");
                throw;
            }
        }

        /// <summary>
        /// General member query. Config validation runs only when the request asks for it. A null
        /// FilterOption or SortOption falls back to no filter, no sort and ascending order.
        /// Attributes are fetched only when IncludedAttributes has at least one entry, because a
        /// null list makes the lifted comparison false.
        /// </summary>
        public async Task<List<SoltaRoMemberDto>> GetCubeDimensionMembers(string cubeName, string dimensionName,
            SoltaRoMemberSetQueryDto requests)
        {
            _logger.LogDebug($"Retrieving requested SoltaRo Cube '{cubeName}' dimension '{dimensionName}' member names.");
            _logger.LogDebug($"Filter options: Type: '{requests.FilterOption?.FilterType}'; Parameter: '{requests.FilterOption?.FilterParameter}'.");
            _logger.LogDebug($"Sort options: Type: '{requests.SortOption?.SortType}'; Ascending?: '{requests.SortOption?.SortAscending}'.");

            try
            {
                var server = GetImpersonatingOrDefaultServer();

                // These calls are made only for their exceptions: a cube or dimension missing from
                // the configuration or the server aborts the query.
                if (requests.ValidateAgainstSoltaRoConfig)
                {
                    var cubeConfig = await GetCubeModel(cubeName);
                    await VerifyCubeConfigurationAgainstOLAPServer(cubeConfig, server);
                    GetSoltaRoCubeDimension(cubeConfig, dimensionName);
                }

                var members = server.GetOLAPDimensionMemberNames(dimensionName, 
                    requests.DisplayAlias,
                    requests.FilterOption?.FilterType ?? MemberFilterType.None, 
                    requests.FilterOption?.FilterParameter,
                    requests.SortOption?.SortType ?? MemberSortType.None, 
                    requests.SortOption?.SortAscending ?? true, 
                    requests.IncludedAttributes?.Count > 0);

                // Strips every attribute not named in the request. For example, members carrying
                // Type and Caption with IncludedAttributes [Type] keep only Type. An empty
                // non-null list removes all keys. Except uses the default string comparison here,
                // not _comparer.
                if (requests.IncludedAttributes != null)
                {
                    var attrsToExclude = members.SelectMany(member => member.AttributeValues.Keys)
                                                  .Distinct().Except(requests.IncludedAttributes).ToList();

                    foreach (var member in members)
                    {
                        foreach (var attr in attrsToExclude)
                        {
                            if (member.AttributeValues.ContainsKey(attr))
                            {
                                member.AttributeValues.Remove(attr);
                            }
                        }
                    }
                }

                _logger.LogDebug($"Finished retrieving requested SoltaRo Cube '{cubeName}' dimension '{dimensionName}' member names.");

                
                return members;
            }
            catch (SubsetDoesNotExistException)
            {
                // The subset name is whatever was passed as the filter parameter, since a subset
                // filter carries its name there.
                _logger.LogError($"The subset '{requests.FilterOption.FilterParameter}' for dimension '{dimensionName}' could not be found.");
                throw;
            }
            catch (Exception ex) when (ex is ArgumentException or RESTResponseException or DimensionDoesNotExistException)
            {
                _logger.LogError($"The cube '{cubeName}' or dimension name '{dimensionName}' could not be found. Either it does not exist or it is not configured in SoltaRo.");
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                _logger.LogError(ex, $"Encountered an error retrieving SoltaRo cube '{cubeName}' and dimension '{dimensionName}' members.");
                throw;
            }
        }

        /// <summary>
        /// GetImpersonatingUser throws UnauthorizedAccessException when there is no session or no
        /// mapped PA user, so those cases never reach the default connection.
        /// </summary>
        private IOLAPServerConnection GetImpersonatingOrDefaultServer()
        {
            var userName = GetImpersonatingUser();

            if (CanActiveUserImpersonate(userName, out var paName))
            {
                _logger.LogDebug($"Retrieve OlAPServer connection for '{userName}'.");
                return _tm1ServerService.GetServerConnection(GetPAConnection(), paName);
            }

            _logger.LogDebug("Retrieve OlAPServer connection for built-in administrator identity.");

            return GetDefaultServer();
        }

        private IOLAPServerConnection GetDefaultServer() => _tm1ServerService.GetServerConnection(GetPAConnection(), null);

        /// <summary>
        /// Decides impersonation using the default connection: a user returned with no name, the
        /// default connection's own user, and a full administrator all yield false. Only a
        /// non-administrator gets true, with its server user name returned through the out
        /// parameter.
        /// </summary>
        private bool CanActiveUserImpersonate(string userName, out string definedPAUserName)
        {
            definedPAUserName = null;
            var defaultAdminUser = GetDefaultServer().ConnectedUser;
            var impersonateUser = GetDefaultServer().GetOLAPServerUser(userName);

            // The property pattern matches only a returned user whose UserName is null; it does
            // not match a null user.
            if (impersonateUser is { UserName: null })
            {
                //Hides user from administrator
                return false;
            }

            if(defaultAdminUser.UserName == impersonateUser.UserName)
            {
                //Don't impersonate itself
                return false;
            }

            // A mapped PA user that is a full administrator is not impersonated; such requests
            // fall through to the default connection.
            if (!impersonateUser.IsFullAdministrator)
            {
                //Only admin can impersonate other admins.
                definedPAUserName = impersonateUser.UserName;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the MappedPAUserId of the first permission set whose Name equals the session
        /// user name. A missing set and a blank id are treated the same way.
        /// </summary>
        private string GetImpersonatingUser()
        {
            if (_userSession == null)
            {
                throw new UnauthorizedAccessException("The user session is not valid.");
            }
            
            var permissionSet = _authenticationRepositoryService.GetPermissionSets().FirstOrDefault(x => x.Name == _userSession.UserName);

            if (string.IsNullOrWhiteSpace(permissionSet?.MappedPAUserId))
            {
                throw new UnauthorizedAccessException("The user session doesn't have a valid mapped PA user name.");
            }

            return permissionSet.MappedPAUserId;
        }

        /// <summary>
        /// Contains no await, so it completes synchronously. The lookup uses the comparer of the
        /// dictionary returned by GetSoltaRoCubes. A missing cube throws
        /// CubeConfigurationInvalidException, which the member methods log only in their generic
        /// catch.
        /// </summary>
        private async Task<CubeModel> GetCubeModel(string cubeName)
        {
            var cubes = GetSoltaRoCubes(false);

            if (!cubes.ContainsKey(cubeName))
            {
                throw new CubeConfigurationInvalidException($"The cube '{cubeName}' does not exist in the SoltaRo configuration.");
            }

            return cubes[cubeName];
        }

        /// <summary>
        /// Names are matched with _comparer, so a dimension name differing only in ways that
        /// comparer ignores still resolves to the configured dimension.
        /// </summary>
        private DimensionModel GetSoltaRoCubeDimension(CubeModel cubeConfig, string dimensionName)
        {
            var cubeDimension = cubeConfig.Dimensions.FirstOrDefault(dimension => _comparer.Equals(dimensionName, dimension.Name));

            if (cubeDimension == null)
            {
                throw new ArgumentException($"The specified dimension '{dimensionName}' could not be found in cube '{cubeConfig.Name}' configuration.");
            }
            
            return cubeDimension;
        }

        /// <summary>Verifies the cube is properly configured with dimensions that exist on the TM1 server</summary>
        private async Task VerifyCubeConfigurationAgainstOLAPServer(CubeModel cube, IOLAPServerConnection connection)
        {
            // Cube existence is checked first so that the dimension-name query below runs against
            // a cube the server has. Then the account dimension must be configured and present in
            // the cube, and its account type attribute must be defined on that dimension.
            await VerifyCubeExistsInOLAPServer(cube.Name, connection); 
            var olapDimNames = connection.GetOLAPCubeDimensionNames(cube.Name);

            var accountMetadata = cube.GetMetadata<AccountDimensionMetadata>();

            // Also throws when the metadata is absent or the dimension name is blank, so every
            // verified cube has a usable account dimension.
            if (accountMetadata == null || string.IsNullOrWhiteSpace(accountMetadata.DimensionName) ||
                !olapDimNames.Any(name => _comparer.Equals(accountMetadata.DimensionName, name)))
            {
                throw new CubeConfigurationInvalidException($"The account dimension for cube '{cube.Name}' is either unspecified or does not exist on the TM1 server.");
            }

            var attributes = connection.GetOLAPMemberAttributeDefinitions(accountMetadata.DimensionName, false);

            if (attributes == null ||
                !attributes.Any(attribute =>
                    _comparer.Equals(accountMetadata.AccountTypeAttribute, attribute.Name)))
            {
                throw new CubeConfigurationInvalidException(
                    $"The '{accountMetadata.AccountTypeAttribute}' attribute for account dimension '{accountMetadata.DimensionName}' is either unspecified or does not exist on the TM1 server.");
            }
        }

        /// <summary>
        /// Throws ArgumentException rather than a configuration exception, so the member methods
        /// log a missing server cube as a cube-or-dimension lookup failure.
        /// </summary>
        private async Task VerifyCubeExistsInOLAPServer(string cubeName, IOLAPServerConnection connection)
        {
            if (!connection.GetAllOLAPServerCubeNames(false).Any(name => _comparer.Equals(cubeName, name)))
            {
                throw new ArgumentException($"The specified cube '{cubeName}' does not exist on the TM1 server.");
            }
        }

        /// <summary>
        /// Loads the cube through GetSoltaRoCube and verifies it, then passes every configured
        /// dimension to the server validation. There is no catch here, so exceptions reach the
        /// caller without logging.
        /// </summary>
        public async Task<List<SoltaRoValidateMemberResultDto>> ValidateCubeDimensionMembers(string cubeName, SoltaRoValidateMembersQueryDto requests)
        {
            var server = GetImpersonatingOrDefaultServer();
            var cubeConfig = await GetSoltaRoCube(cubeName);
            await VerifyCubeConfigurationAgainstOLAPServer(cubeConfig, server);

            return server.ValidateOLAPMemberNames(requests.MembersToValidate, cubeConfig.Dimensions.ToList(), requests.IncludeAttributes, requests.ValidateAgainstSoltaRoConfig);
        }
        #endregion

        #region Journal entries

        /// <summary>
        /// Filters are validated and normalized against the verified cube before the SQL descriptor
        /// query, so an unsupported filter throws before any SQL query is made.
        /// </summary>
        public async Task<List<JournalEntryDescriptorDto>> GetJournalDescriptors(string cubeName, List<IJournalEntryFilter> filters, JournalEntrySortOption sort)
        {
            var server = GetImpersonatingOrDefaultServer();
            var cubeConfig = await GetSoltaRoCube(cubeName);
            await VerifyCubeConfigurationAgainstOLAPServer(cubeConfig, server);
            var legacyFilters = GroomAndMapToLegacyFilters(cubeConfig, server, filters);
            return _sqlMetadataWrapper.GetEntryDescriptors(cubeName, legacyFilters, sort, null, true);
        }

        /// <summary>
        /// The cube is verified before the SQL check, so a misconfigured cube throws instead of
        /// returning false.
        /// </summary>
        private async Task<bool> EntryNumberExists(string cubeName, string entryNumber)
        {
            var server = GetImpersonatingOrDefaultServer();
            var cubeConfig = await GetSoltaRoCube(cubeName);
            await VerifyCubeConfigurationAgainstOLAPServer(cubeConfig, server);
            return _sqlMetadataWrapper.EntryExists(cubeName, entryNumber);
        }
        /// <summary>
        /// Runs two passes. The first validates each filter and normalizes its parameters against
        /// the cube and server, and the first failing filter aborts the whole mapping. The second
        /// copies the results into JournalEntryFilterDto, keeping the input order.
        /// </summary>
        private List<JournalEntryFilterDto> GroomAndMapToLegacyFilters(CubeModel cubeConfig, IOLAPServerConnection server, List<IJournalEntryFilter> filters)
        {
            var groomedFilters = new List<IJournalEntryFilter>(filters.Count);

            foreach (var filter in filters)
            {
                ValidateSupportedFilterForJournalHeadersQuery(filter, cubeConfig);
                
                // A fresh empty dictionary fills the ref parameter on each pass; whatever the call
                // leaves in it is dropped.
                var unused = new Dictionary<string, List<SoltaRoMemberDto>>(0);
                groomedFilters.Add(NormalizeFilterParameterForJournalsQuery(filter, cubeConfig, server, false, false, ref unused));
            }

            var legacyFilters = new List<JournalEntryFilterDto>(filters.Count);

            foreach (var filter in groomedFilters)
            {
                // FilterOnObject becomes FilterDimension; the other four fields copy across by the
                // same name.
                legacyFilters.Add(new JournalEntryFilterDto
                {
                    FilterOption = filter.FilterOption, FilterDimension = filter.FilterOnObject, FilterParameter1 = filter.FilterParameter1, FilterParameter2 = filter.FilterParameter2, FilterType = filter.FilterType
                });
            }

            return legacyFilters;
        }
        #endregion
    } // end of SoltaRo functions class.
} // end of namespace.
