/*
 * Migrates a legacy SQL configuration store older than 4.0 into the current repositories. Restore
 * checks the stored schema version, then reads every legacy cube with its settings, dimensions,
 * groups, suffixes and intercompany hierarchies, and every legacy user with per-cube roles. It
 * turns these into SaveCubeModel objects. All legacy reads go through GetSqlConnection, and each
 * read opens and disposes its own SqlConnection. Settings come from XML columns, which
 * LoadSettingValuesFromXml turns into dictionaries keyed by setting ID, and typed helpers then
 * pull single values from them with defaults. Writing happens in two passes: cubes missing from
 * the repository are saved first, then the stored cubes are read back and legacy user roles are
 * merged into them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User.Roles;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Metadata;
using ElneNia.SoltaRo.BusinessLayer.V4.Database.V3_8;
using ElneNia.SoltaRo.Framework.Data.Configuration;
using ElneNia.SoltaRo.Framework.Data.Interco;
using ElneNia.SoltaRo.Framework.Data.Security;
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel.Types;
using ElneNia.SoltaRo.Plugin.SQL.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.SQL.Services.API.Exceptions;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;
using DimensionJournalEntryType = ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel.Types.DimensionJournalEntryType;
using IntercoConsolidationNodeDto = ElneNia.SoltaRo.BusinessLayer.V4.Database.V3_8.IntercoConsolidationNodeDto;

namespace ElneNia.SoltaRo.BusinessLayer.V4.Database;

/// <summary>
/// Reads the legacy tables directly with SqlClient and writes through the injected repository
/// services. It holds no state between calls apart from the four injected dependencies.
/// </summary>
public class DatabaseUpgradeService : IDatabaseUpgradeService
{
    private readonly IAuthenticationRepositoryService _authenticationRepositoryService;
    private readonly ISoltaRoDataService _soltaRoDataService;
    private readonly IDatabaseRepositoryService _databaseRepositoryService;
    private readonly ILogger _logger;

    /// <summary>
    /// The logger parameter defaults to null. The stored _logger is whatever
    /// LogUtils.GetLoggerOrDefault returns for it, and LoadSettingValuesFromXml reports unparseable
    /// settings through it.
    /// </summary>
    public DatabaseUpgradeService(IAuthenticationRepositoryService authenticationRepositoryService,
        IDatabaseRepositoryService databaseRepositoryService,
        ISoltaRoDataService soltaRoDataService, ILogger<IDatabaseUpgradeService> logger = null)
    {
        _authenticationRepositoryService = authenticationRepositoryService;
        _databaseRepositoryService = databaseRepositoryService;
        _soltaRoDataService = soltaRoDataService;
        _logger = LogUtils.GetLoggerOrDefault(logger);

        ContextualLoggerUtils.LogConstruction(_logger, this);
    }

    /// <summary>
    /// All reading and model building finishes before the first SetCube call. So any exception from
    /// a legacy query or from value parsing stops the restore before anything is written. A failure
    /// during the two write passes leaves the cubes already saved in place.
    /// </summary>
    public async Task Restore()
    {
        // Find out if we are restoring an earlier than 4.0 database
        if (await GetSoltaRoSqlDatabaseSchemaVersion() >= new Version(4, 0))
        {
            // A stored version of 3.8 parses to Version(3, 8) and passes this check. A stored
            // version of 4.0 or anything later ends the restore here.
            throw new Exception("Only versions prior to SoltaRo 4.0 scan be restored.");
        }

        // Gather cube configurations from the old database
        var cubeConfigurationNames = await GetAllSoltaRoCubeNames();
        var legacyCubeConfigurations = new List<SoltaRoCubeDto>(cubeConfigurationNames.Count);

        foreach (var cubeName in cubeConfigurationNames)
        {
            // A name that matches no cube row still yields a DTO, with a null Name and empty
            // settings and dimensions.
            var legacyCubeModel = await GetSoltaRoCubeConfiguration(cubeName, new XmlReaderSettings());

            legacyCubeConfigurations.Add(legacyCubeModel);
        }

        // Only restore cubes that do not exist. Skip duplicates for now.
        var existingCubeConfigurations = _databaseRepositoryService.GetCubes();

        // Gather users from the old database
        var existingUsers = _authenticationRepositoryService.GetAccounts();
        var existingPermissionSets = _authenticationRepositoryService.GetPermissionSets().ToList();
        // Loads every legacy user once, with roles already merged per cube. The list is reused for
        // every cube in the loop below and is not queried again.
        var legacyUsers = await GetAllSoltaRoUsers();
        
        var newCubeSaveModels = new List<SaveCubeModel>();
        
        foreach (var cubeConfig in legacyCubeConfigurations)
        {
            // Every legacy cube gets a new Id from Utility.CreateId and is always enabled. The
            // intercompany flag falls back to false when the IntercoEnabled setting is missing or
            // is not stored as Boolean.
            var cubeModel = new SaveCubeModel
            {
                Id = Utility.CreateId(),
                Name = cubeConfig.Name,
                Dimensions = [],
                IsEnabled = true,
                IsICElimsEnabled = GetLegacyBooleanFromSettings(cubeConfig.IntercoConfigSettings, "IntercoEnabled")
            };

            // JEPrecision falls back to 0 and the string settings fall back to null whenever a
            // setting is absent or stored under another type. So a cube whose journal settings
            // failed to parse still builds.
            var cubeJEMetadata = new CubeJEMetadata
            {
                JEPrecision = GetLegacyIntFromSettings(cubeConfig.JournalsConfigSettings, "JEPrecision"),
                JECodeAttribute = GetLegacyStringFromSettings(cubeConfig.JournalsConfigSettings, "JECodeAttribute"),
                SuffixDefinition = GetLegacyStringFromSettings(cubeConfig.JournalsConfigSettings, "JEAutoGenerateSuffixStringPart")
            };

            // The tolerance type text is mapped by GetToleranceType. A missing setting passes null
            // there and ends up as Absolute, and both tolerances default to 0.
            var cubeICElimsMetadata = new CubeICElimsMetadata
            {
                Type = GetToleranceType(GetLegacyStringFromSettings(cubeConfig.IntercoConfigSettings, "IntercoToleranceType")),
                Tolerance1 = GetLegacyDoubleFromSettings(cubeConfig.IntercoConfigSettings, "IntercoTolerance1"),
                Tolerance2 = GetLegacyDoubleFromSettings(cubeConfig.IntercoConfigSettings, "IntercoTolerance2"),
                ICCodeAttribute = GetLegacyStringFromSettings(cubeConfig.IntercoConfigSettings, "IntercoICCodeAttribute"),
                PostToGroup = GetLegacyStringFromSettings(cubeConfig.IntercoConfigSettings, "IntercoAutoGenerateJEGroupName"),
                SuffixDefinition = GetLegacyStringFromSettings(cubeConfig.IntercoConfigSettings, "IntercoAutoGenerateSuffixStringPart"),
            };

            // Account dimension metadata draws on three legacy setting groups: the dimension name
            // from the other settings, the account type from the journal settings and the
            // remaining attributes from the intercompany settings.
            var accountDimensionMetadata = new AccountDimensionMetadata
            {
                DimensionName = GetLegacyStringFromSettings(cubeConfig.OtherConfigSettings, "AccountDimensionName"),
                AccountTypeAttribute = GetLegacyStringFromSettings(cubeConfig.JournalsConfigSettings, "JEAccountTypeAttribute"),
                IsICAccountAttribute = GetLegacyStringFromSettings(cubeConfig.IntercoConfigSettings, "IntercoIsICAccountAttribute"),
                CheckAgreeAttribute = GetLegacyStringFromSettings(cubeConfig.IntercoConfigSettings, "IntercoCheckAgreeAttribute"),
                CorrespondingAccountAttribute = GetLegacyStringFromSettings(cubeConfig.IntercoConfigSettings, "IntercoCorrespondingAccountAttribute"),
                OutOfBalanceAccountAttribute = GetLegacyStringFromSettings(cubeConfig.IntercoConfigSettings, "IntercoOutOfBalanceAttribute"),
            };

            // FunctionalCurrencyAttribute is not set here. The dimension loop below fills it from
            // the settings of the dimension whose name matches DimensionName.
            var companyDimensionMetadata = new CompanyDimensionMetadata
            {
                DimensionName = GetLegacyStringFromSettings(cubeConfig.OtherConfigSettings, "CompanyDimensionName"),
                EliminationCompanyAttribute = GetLegacyStringFromSettings(cubeConfig.IntercoConfigSettings, "IntercoEliminationCompanyAttribute"),
            };

            var otherCompanyDimensionMetadata = new OtherCompanyDimensionMetadata
            {
                DimensionName = GetLegacyStringFromSettings(cubeConfig.OtherConfigSettings, "OtherCompanyDimensionName"),
            };

            // Keys are legacy user names, compared with the dictionary's default ordinal comparer.
            // Each value holds the eight journal permissions that user has on this cube.
            var userRolesMetadata = new UserRolesMetadata
            {
                AppRoles = new Dictionary<string, UserAppRoles>()
            };

            // Each legacy user's roles on this cube are carried over, for the users that already
            // exist in the current store.
            foreach (var legacyUser in legacyUsers)
            {
                // GetAllSoltaRoUsers merges all of a user's roles for one cube into a single
                // entry. So the first case-insensitive name match already holds every role that
                // user had on this cube.
                var legacyCubeRoles = legacyUser.Roles.FirstOrDefault(x =>
                    x.CubeName.Equals(cubeConfig.Name, StringComparison.InvariantCultureIgnoreCase));

                // A user gets no entry if they have no roles on this cube. The same happens if the
                // current store has no account with the same user name, ignoring case.
                if (legacyCubeRoles is null || existingUsers.FirstOrDefault(x =>
                        x.UserName.Equals(legacyUser.SoltaRoUserName, StringComparison.InvariantCultureIgnoreCase)) is null)
                {
                    continue;
                }

                // Each permission is a flag test on the combined role value. For example, Save |
                // Post sets JECanSave and JECanPost to true and the other six to false.
                userRolesMetadata.AppRoles.Add(legacyUser.SoltaRoUserName, new UserAppRoles
                {
                    JECanSave = legacyCubeRoles.Roles.HasFlag(SoltaRoRole.Save),
                    JECanApprove = legacyCubeRoles.Roles.HasFlag(SoltaRoRole.Approve),
                    JECanApproveOwn = legacyCubeRoles.Roles.HasFlag(SoltaRoRole.ApproveOwn),
                    JECanPost = legacyCubeRoles.Roles.HasFlag(SoltaRoRole.Post),
                    JECanPostOwn = legacyCubeRoles.Roles.HasFlag(SoltaRoRole.PostOwn),
                    JECanUnpost = legacyCubeRoles.Roles.HasFlag(SoltaRoRole.Unpost),
                    JECanUnpostOwn = legacyCubeRoles.Roles.HasFlag(SoltaRoRole.UnpostOwn),
                    JECanDelete = legacyCubeRoles.Roles.HasFlag(SoltaRoRole.Delete)
                });
            }

            cubeModel.Metadata.SetMetadata(cubeJEMetadata);
            cubeModel.Metadata.SetMetadata(cubeICElimsMetadata);
            cubeModel.Metadata.SetMetadata(accountDimensionMetadata);
            cubeModel.Metadata.SetMetadata(companyDimensionMetadata);
            cubeModel.Metadata.SetMetadata(otherCompanyDimensionMetadata);
            cubeModel.Metadata.SetMetadata(userRolesMetadata);
            
            // Dimensions keep their legacy display order and cube order. The legacy query returned
            // them sorted by cube order, and each gets a new Id.
            foreach (var dimension in cubeConfig.Dimensions)
            {
                var dimensionModel = new SaveDimensionModel
                {
                    Id = Utility.CreateId(),
                    Name = dimension.Name,
                    DisplayOrder = dimension.DisplayOrdinal,
                    CubeOrder = dimension.CubeOrdinal,
                    JEType = GetNewEntryType(dimension.JournalEntryType)
                };

                // CanFilter defaults to false and the subset and attribute settings to null. This
                // happens when the dimension's journal XML lacks them or failed to parse.
                var dimensionJEMetadata = new DimensionJEMetadata
                {
                    CanFilter = GetLegacyBooleanFromSettings(dimension.JournalsConfigSettings, "CanFilter"),
                    Subset = GetLegacyStringFromSettings(dimension.JournalsConfigSettings, "JournalsSubset"),
                    SubsetAliasOverride = GetLegacyStringFromSettings(dimension.JournalsConfigSettings, "JournalsSubsetAlias"),
                    AlternatePreAdjLookupAttribute = GetLegacyStringFromSettings(dimension.JournalsConfigSettings, "JournalsAlternatePreAdjLookupAttribute"),
                };

                var dimensionICElimsMetadata = new DimensionICElimsMetadata
                {
                    Subset = GetLegacyStringFromSettings(dimension.IntercoConfigSettings, "IntercoSubset"),
                    MustMatch = GetLegacyBooleanFromSettings(dimension.IntercoConfigSettings, "IntercoMustMatch"),
                    NoMatchReadParent = GetLegacyStringFromSettings(dimension.IntercoConfigSettings, "IntercoNoMatchReadParent"),
                    NoMatchPostMember = GetLegacyStringFromSettings(dimension.IntercoConfigSettings, "IntercoNoMatchPostMember"),
                };
                
                // When the cube has no CompanyDimensionName setting, DimensionName is null and
                // Equals returns false for every dimension. The functional currency attribute then
                // stays unset.
                if (dimension.Name.Equals(companyDimensionMetadata.DimensionName, 
                        StringComparison.InvariantCultureIgnoreCase))
                {
                    companyDimensionMetadata.FunctionalCurrencyAttribute =
                        GetLegacyStringFromSettings(dimension.OtherConfigSettings, "Company_FunctionalCurrencyAttributeName");
                }

                dimensionModel.Metadata.SetMetadata(dimensionJEMetadata);
                dimensionModel.Metadata.SetMetadata(dimensionICElimsMetadata);

                cubeModel.Dimensions.Add(dimensionModel);
            }
            
            // Groups arrive sorted by their per-cube display order and keep it. Only the name and
            // display order are copied, under a new Id.
            var legacyCubeGroups = await GetAllSoltaRoGroupsInCube(cubeConfig.Name);

            foreach (var group in legacyCubeGroups)
            {
                var saveGroupModel = new SaveGroupModel
                {
                    Id = Utility.CreateId(),
                    Name = group.Name,
                    DisplayOrder = group.DisplayOrder
                };
                
                cubeModel.Groups.Add(saveGroupModel);
            }
            
            // Each legacy suffix string part becomes the suffix Name. The counter format and next
            // counter value carry over unchanged, so numbering continues from the legacy value.
            var legacyCubeSuffixes = await GetAllSoltaRoSuffixesInCube(cubeConfig.Name);

            foreach (var suffix in legacyCubeSuffixes)
            {
                var saveJeSuffixModel = new SaveJESuffixModel
                {
                    Id = Utility.CreateId(),
                    Name = suffix.Prefix,
                    SuffixCounterFormat = suffix.CounterFormat,
                    SuffixCounterNext = suffix.CounterNext
                };
                
                cubeModel.JESuffixes.Add(saveJeSuffixModel);
            }

            // Each intercompany hierarchy is identified by its top member, which becomes the Name,
            // with the legacy display name kept as DisplayName.
            var legacyElimsHierarchies = await GetIntercompanyConsolidationNodes(cubeConfig.Name);
            
            foreach (var elimsHierarchy in legacyElimsHierarchies)
            {
                var saveElimsHierarchyModel = new SaveICElimsHierarchyModel
                {
                    Id = Utility.CreateId(),
                    Name = elimsHierarchy.MemberName,
                    DisplayName = elimsHierarchy.FriendlyName
                };
                
                cubeModel.ElimsHierarchies.Add(saveElimsHierarchyModel);
            }
            
            newCubeSaveModels.Add(cubeModel);
        }

        // First, set cubes for the cubes that defined them to ensure valid user roles when adding to the users later if any new user roles are defined
        foreach (var cubeToRestore in newCubeSaveModels.Where(x => !existingCubeConfigurations.Any(y =>
                     y.Name.Equals(x.Name, StringComparison.InvariantCultureIgnoreCase))))
        {
            // Only legacy cubes whose names, ignoring case, match no existing cube are written
            // here. On a name clash the existing cube keeps its own configuration, and only the
            // legacy roles for it are merged in the next pass.
            _databaseRepositoryService.SetCube(cubeToRestore);
        }

        // The cubes are read back after the writes, so the role pass works on the stored cubes:
        // both those just created and those that already existed.
        var newCubeConfigurations = _databaseRepositoryService.GetCubes();
        
        // Then, set cube roles for users that match
        foreach (var legacyCube in newCubeSaveModels)
        {
            // The as cast yields null when no stored name matches or the stored cube is not a
            // SaveCubeModel, and that cube is skipped.
            var newCube = newCubeConfigurations.FirstOrDefault(x => x.Name.Equals(legacyCube.Name, StringComparison.InvariantCultureIgnoreCase)) as SaveCubeModel;

            if (newCube is null)
            {
                continue;
            }
            
            // Each legacy model's AppRoles holds the legacy users' roles on that cube, filled when
            // it was built above.
            var legacyRoles = legacyCube.Metadata.GetMetadata<UserRolesMetadata>();
            // This is the stored cube's role map. Entries already in it take precedence over the
            // legacy ones collected above.
            var newRoles = newCube.Metadata.GetMetadata<UserRolesMetadata>();
            
            foreach (var legacyRoleData in legacyRoles.AppRoles)
            {
                // A legacy entry is added only when its user still has an account and the stored
                // map has no entry for that key. So role assignments already present in the store
                // are not overwritten.
                if (existingUsers.FirstOrDefault(x =>
                        x.UserName.Equals(legacyRoleData.Key, StringComparison.InvariantCultureIgnoreCase)) is null || 
                    newRoles.AppRoles.ContainsKey(legacyRoleData.Key))
                {
                    continue;
                }

                newRoles.AppRoles.Add(legacyRoleData.Key, legacyRoleData.Value);

                // The cube is written again after each added user. A cube that gains no users is
                // not written in this pass.
                newCube.Metadata.SetMetadata(newRoles);
                _databaseRepositoryService.SetCube(newCube);
            }
        }
    }
    
    /// <summary>
    /// Returns defaultValue unless the setting exists as Boolean and has an entry at index. The
    /// stored text then goes through bool.Parse, which accepts True or false in any case but throws
    /// on other text, ending the restore.
    /// </summary>
    private bool GetLegacyBooleanFromSettings(Dictionary<string, SoltaRoSettingDto> settings, string settingId, int index = 0, bool defaultValue = false)
    {
        var setting = GetLegacyValueFromSettings(settings, settingId, SettingType.Boolean, index);

        return setting == null ? defaultValue : bool.Parse(setting.SettingValues[index]);
    }
    
    /// <summary>
    /// Uses the same lookup for Integer settings. int.Parse uses the current culture and throws on
    /// text such as 2.5 or on a value outside the Int32 range.
    /// </summary>
    private int GetLegacyIntFromSettings(Dictionary<string, SoltaRoSettingDto> settings, string settingId, int index = 0, int defaultValue = 0)
    {
        var setting = GetLegacyValueFromSettings(settings, settingId, SettingType.Integer, index);

        return setting == null ? defaultValue : int.Parse(setting.SettingValues[index]);
    }
    
    /// <summary>
    /// Double values are parsed with the current culture. A stored 0.05 therefore reads as 0.05
    /// only where that culture uses a dot as its decimal separator.
    /// </summary>
    private double GetLegacyDoubleFromSettings(Dictionary<string, SoltaRoSettingDto> settings, string settingId, int index = 0, double defaultValue = 0)
    {
        var setting = GetLegacyValueFromSettings(settings, settingId, SettingType.Double, index);

        return setting == null ? defaultValue : double.Parse(setting.SettingValues[index]);
    }
    
    /// <summary>
    /// Returns the stored text as is. That text is null when the setting's XML had no Value
    /// element, and the result is also null by default when the lookup fails.
    /// </summary>
    private string GetLegacyStringFromSettings(Dictionary<string, SoltaRoSettingDto> settings, string settingId, int index = 0, string defaultValue = null)
    {
        var setting = GetLegacyValueFromSettings(settings, settingId, SettingType.String, index);

        return setting == null ? defaultValue : setting.SettingValues[index];
    }

    /// <summary>
    /// The comparison ignores case through ToLowerInvariant. For example, PERCENTAGE gives
    /// Percentage, while null, empty or any other text gives Absolute.
    /// </summary>
    private ICElimsToleranceType GetToleranceType(string typeName)
    {
        if (typeName?.ToLowerInvariant() == "percentage")
        { 
            return ICElimsToleranceType.Percentage;
        }
        
        if (typeName?.ToLowerInvariant() == "absolutethenpercentage")
        { 
            return ICElimsToleranceType.AbsoluteThenPercentage;
        }
        
        return ICElimsToleranceType.Absolute;
    }

    /// <summary>
    /// Maps the legacy journal entry type onto the new type of the same name. Any value not listed
    /// falls back to Session.
    /// </summary>
    private DimensionJournalEntryType GetNewEntryType(SoltaRo.Framework.Data.Configuration.DimensionJournalEntryType type)
    {
        return type switch
        {
            SoltaRo.Framework.Data.Configuration.DimensionJournalEntryType.Session => DimensionJournalEntryType.Session,
            SoltaRo.Framework.Data.Configuration.DimensionJournalEntryType.Header => DimensionJournalEntryType.Header,
            SoltaRo.Framework.Data.Configuration.DimensionJournalEntryType.Line => DimensionJournalEntryType.Line,
            _ => DimensionJournalEntryType.Session
        };
    }
    
    /// <summary>
    /// A setting qualifies only when its ID is present, its declared type equals the requested type
    /// and its value list has an entry at index. For index 1 the list needs two values, which
    /// happens when the same ID appears twice in the XML. A type mismatch returns null, so callers
    /// use their default and do not parse.
    /// </summary>
    private SoltaRoSettingDto GetLegacyValueFromSettings(Dictionary<string, SoltaRoSettingDto> settings, string settingId, SettingType type, int index = 0)
    {
        return settings.TryGetValue(settingId, out var value) && type == value.Type &&
               value.SettingValues.Count >= index+1
            ? value
            : null;
    }

    /// <summary>
    /// The scalar must be a non-blank string, so a null, DBNull or non-string result throws. new
    /// Version needs at least a major and a minor part: a stored 3.8 works, but 3 or other text
    /// throws.
    /// </summary>
    private async Task<Version> GetSoltaRoSqlDatabaseSchemaVersion()
    {
        if (await GetSqlConnection().ExecuteScalarQueryAsync(@"select [SettingValue] from [Settings] where [SettingName] = 'DatabaseVersion'") is not string databaseVersion ||
            string.IsNullOrWhiteSpace(databaseVersion))
        {
            throw new Exception("Failed to retrieve the database version.");
        }

        return new Version(databaseVersion);
    }

    /// <summary>
    /// Gets the names of the cubes that exist in this soltaro schema.
    /// </summary>
    /// <returns>The cube names.</returns>
    public async Task<List<string>> GetAllSoltaRoCubeNames()
    {
        // The query has no ORDER BY, so names come back in whatever order the server returns them.
        // A NULL CubeName makes the string cast throw.
        var cubeNames = new List<string>();

        var dataService = GetSqlConnection();
        
        // The stored connection wrapper creates the SqlConnection. await using disposes it,
        // together with the command and the reader, when the method returns.
        await using var sqlConnection = dataService.GetSqlConnection();
        await using var sqlCommand = dataService.GetSqlCommandForQuery(sqlConnection,
            @"select [CubeName] from [Cubes]");

        await sqlConnection.OpenAsync();
        await using var rdr = await sqlCommand.ExecuteReaderAsync();

        while (await rdr.ReadAsync()) cubeNames.Add((string)rdr["CubeName"]);

        await rdr.CloseAsync();

        return cubeNames;
    }

    /// <summary>
    /// Gets the names of the users that exist in this soltaro schema.
    /// </summary>
    /// <returns>The user names.</returns>
    public async Task<List<string>> GetAllSoltaRoUserNames()
    {
        // Follows the same pattern as the cube name query: one connection per call, unordered
        // results, and an exception on a NULL UserName.
        var userNames = new List<string>();

        var dataService = GetSqlConnection();
        
        await using var sqlConnection = dataService.GetSqlConnection();
        await using var sqlCommand = dataService.GetSqlCommandForQuery(sqlConnection,
            @"select [UserName] from [Users]");

        await sqlConnection.OpenAsync();
        await using var rdr = await sqlCommand.ExecuteReaderAsync();

        while (await rdr.ReadAsync()) userNames.Add((string)rdr["UserName"]);

        await rdr.CloseAsync();

        return userNames;
    }

    /// <summary>
    /// Gets the configuration for a given cube in SoltaRo
    /// </summary>
    /// <param name="cubeName">The id of the cube whose configuration is to be fetched.</param>
    /// <param name="xmlRdrSettings">The XML Reader Settings for converting from SQL.</param>
    /// <returns>The soltaro cube configuration.</returns>
    private async Task<SoltaRoCubeDto> GetSoltaRoCubeConfiguration(string cubeName, XmlReaderSettings xmlRdrSettings)
    {
        // All four collections start empty. This keeps the DTO usable when no cube row matches or
        // a settings column fails to parse.
        var cubeModel = new SoltaRoCubeDto
        {
            Dimensions = [],
            JournalsConfigSettings = [],
            IntercoConfigSettings = [],
            OtherConfigSettings = []
        };

        var dataService = GetSqlConnection();

        // The cube name travels as an NVarChar parameter instead of being joined into the query
        // text.
        var cubeNamesParameters = new List<SqlParameter>(1)
        {
            new("@cubeName", SqlDbType.NVarChar)
            {
                Value = cubeName
            }
        };

        await using var sqlConnection = dataService.GetSqlConnection();
        await using var sqlCommand = dataService.GetSqlCommandForQuery(sqlConnection, @"select 
                                                [CubeName], [Type], [JournalEntrySettings], [IntercompanySettings], 
                                                [OtherSettings], [Status] 
                                                from [Cubes]
                                                where [CubeName] = @cubeName", cubeNamesParameters);

        await sqlConnection.OpenAsync();
        await using  var rdr = await sqlCommand.ExecuteReaderAsync();

        // Only the first matching row is read. If there is no row, Name stays null and the
        // settings stay empty.
        if (await rdr.ReadAsync())
        {
            /*
             * Get Cube
             */
            cubeModel.Name = (string)rdr["CubeName"];

            // Journal Entry Settings
            try
            {
                // Ordinals 2, 3 and 4 are the JournalEntrySettings, IntercompanySettings and
                // OtherSettings columns of the select list. If one XML read throws, the empty
                // catch keeps the dictionaries assigned before the failure and the empty ones set
                // here for the rest.
                cubeModel.JournalsConfigSettings = new Dictionary<string, SoltaRoSettingDto>();
                cubeModel.IntercoConfigSettings = new Dictionary<string, SoltaRoSettingDto>();
                cubeModel.OtherConfigSettings = new Dictionary<string, SoltaRoSettingDto>();

                cubeModel.JournalsConfigSettings = LoadSettingValuesFromXml(rdr.GetSqlXml(2)
                    .CreateReader());
                cubeModel.IntercoConfigSettings = LoadSettingValuesFromXml(rdr.GetSqlXml(3)
                    .CreateReader());
                cubeModel.OtherConfigSettings = LoadSettingValuesFromXml(rdr.GetSqlXml(4)
                    .CreateReader());
            }
            catch
            {
            }
        }

        // The first reader is closed before the dimension command runs on the same connection. A
        // SqlConnection without multiple active result sets allows only one open reader at a time.
        await rdr.CloseAsync();
        
        /*
         * Get Cube Dimensions
         */
        var dimensionParameters = new List<SqlParameter>(1)
        {
            new("@cubeName", SqlDbType.NVarChar)
            {
                Value = cubeName
            }
        };

        // Reuses the connection that is still open. Rows come sorted by cube order, so Dimensions
        // ends up in that order.
        await using var sqlCommandDims = dataService.GetSqlCommandForQuery(sqlConnection, @"select 
                                                            [Cubes].[CubeName], 
                                                            [Dimensions].[DimensionName], [Dimensions].[Type], [Dimensions].[Status], 
                                                            [CubeDimensions].[CubeOrder], [CubeDimensions].[DisplayOrder], [CubeDimensions].[JournalEntryType], 
                                                            [CubeDimensions].[JournalEntrySettings], [CubeDimensions].[IntercompanySettings], [CubeDimensions].[OtherSettings]
                                                            from [CubeDimensions] 
                                                            INNER JOIN [Cubes] ON [Cubes].[CubeID] = [CubeDimensions].[CubeID]
                                                            INNER JOIN [Dimensions] ON [Dimensions].[DimensionID] = [CubeDimensions].[DimensionID]
                                                            where [Cubes].[CubeName] = @cubeName
                                                            order by [CubeDimensions].[CubeOrder]", dimensionParameters);

        await using var rdrDims = await sqlCommandDims.ExecuteReaderAsync();

        while (await rdrDims.ReadAsync())
        {
            // CubeOrder and DisplayOrder are read as byte?, so a tinyint 3 gives 3, while NULL or
            // a value of another numeric type gives 0. The journal entry type name goes through a
            // case-sensitive Enum.Parse. An unknown name throws, which ends this method and the
            // restore.
            var dimModel = new SoltaRoDimensionDto
            {
                Name = (string)rdrDims["DimensionName"],
                CubeOrdinal = rdrDims["CubeOrder"] as byte? ?? default,
                DisplayOrdinal = rdrDims["DisplayOrder"] as byte? ?? default,
                JournalEntryType = (SoltaRo.Framework.Data.Configuration.DimensionJournalEntryType)Enum.Parse(typeof(SoltaRo.Framework.Data.Configuration.DimensionJournalEntryType), (string)rdrDims["JournalEntryType"])
            };

            try
            {
                // The dimension DTO is created without settings dictionaries. These empty ones
                // keep the settings helpers from receiving null when an XML read fails. Ordinals
                // 7, 8 and 9 are the three settings columns.
                dimModel.JournalsConfigSettings = new Dictionary<string, SoltaRoSettingDto>();
                dimModel.IntercoConfigSettings = new Dictionary<string, SoltaRoSettingDto>();
                dimModel.OtherConfigSettings = new Dictionary<string, SoltaRoSettingDto>();

                dimModel.JournalsConfigSettings = LoadSettingValuesFromXml(rdrDims.GetSqlXml(7)
                    .CreateReader());
                dimModel.IntercoConfigSettings = LoadSettingValuesFromXml(rdrDims.GetSqlXml(8)
                    .CreateReader());
                dimModel.OtherConfigSettings = LoadSettingValuesFromXml(rdrDims.GetSqlXml(9)
                    .CreateReader());
            }
            catch
            {
            }

            cubeModel.Dimensions.Add(dimModel);
        }

        await rdrDims.CloseAsync();
        
        // TotalDimensions counts the rows actually read, so it is 0 for a cube name with no
        // dimension rows.
        cubeModel.TotalDimensions = cubeModel.Dimensions.Count;

        return cubeModel;
    }

    /// <summary>
    /// Gets the SoltaRo groups for a cube.
    /// </summary>
    /// <param name="cubeName">The cube name to fetch the group for.</param>
    /// <returns>A list of groups.</returns>
    public async Task<List<EntryGroupDto>> GetAllSoltaRoGroupsInCube(string cubeName)
    {
        // Groups are joined through the cube's CubeGroups rows and ordered by that per-cube
        // display order. A NULL or non-tinyint DisplayOrder reads as 0.
        var groups = new List<EntryGroupDto>();

        var dataService = GetSqlConnection();

        var cubeNameParameters = new List<SqlParameter>(1)
        {
            new("@cubeName", SqlDbType.NVarChar)
            {
                Value = cubeName
            }
        };

        await using var sqlConnection = dataService.GetSqlConnection();
        await using var sqlCommand = dataService.GetSqlCommandForQuery(sqlConnection, @"select [Groups].[GroupName], [CubeGroups].[DisplayOrder]
                                                  from [Groups] 
                                                  inner join [CubeGroups] on [Groups].[GroupID] = [CubeGroups].[GroupID] 
                                                  inner join [Cubes] on [CubeGroups].[CubeID] = [Cubes].[CubeID]
                                                  where [Cubes].[CubeName] = @cubeName
                                                  order by [CubeGroups].[DisplayOrder] asc", cubeNameParameters);

        await sqlConnection.OpenAsync();
        await using var rdr = await sqlCommand.ExecuteReaderAsync();

        while (await rdr.ReadAsync())
            groups.Add(new EntryGroupDto
            {
                Name = (string)rdr["GroupName"],
                DisplayOrder = rdr["DisplayOrder"] as byte? ?? default
            });

        await rdr.CloseAsync();

        return groups;
    }

    /// <summary>
    /// Gets the SoltaRo suffixes for a cube.
    /// </summary>
    /// <param name="cubeName">The cube name to fetch the group for.</param>
    /// <returns>A list of suffixes.</returns>
    public async Task<List<EntrySuffixDto>> GetAllSoltaRoSuffixesInCube(string cubeName)
    {
        var suffixes = new List<EntrySuffixDto>();

        var dataService = GetSqlConnection();

        var cubeNameParameters = new List<SqlParameter>(1)
        {
            new("@cubeName", SqlDbType.NVarChar)
            {
                Value = cubeName
            }
        };

        await using var sqlConnection = dataService.GetSqlConnection();
        await using var sqlCommand = dataService.GetSqlCommandForQuery(sqlConnection,
            @"select [JournalEntrySuffixDefinitions].[SuffixStringPart], [JournalEntrySuffixDefinitions].[SuffixCounterFormat], [JournalEntrySuffixDefinitions].[SuffixCounterNext]
                                                  from [JournalEntrySuffixDefinitions]
                                                  inner join [Cubes] on [JournalEntrySuffixDefinitions].[CubeID] = [Cubes].[CubeID]
                                                  where [Cubes].[CubeName] = @cubeName", cubeNameParameters);

        await sqlConnection.OpenAsync();
        await using var rdr = await sqlCommand.ExecuteReaderAsync();

        // The three columns are cast directly. So a NULL value, or a counter column that is not an
        // int, throws InvalidCastException and ends the restore.
        while (await rdr.ReadAsync())
            suffixes.Add(new EntrySuffixDto
            {
                Prefix = (string)rdr["SuffixStringPart"],
                CounterFormat = (string)rdr["SuffixCounterFormat"],
                CounterNext = (int)rdr["SuffixCounterNext"]
            });

        await rdr.CloseAsync();

        return suffixes;
    }

    /// <summary>
    /// Gets all SoltaRo users for this control db context.
    /// </summary>
    /// <returns>A list of soltaro users.</returns>
    public async Task<List<SoltaRoUserDto>> GetAllSoltaRoUsers()
    {
        // Each user costs a new connection and two queries, details and then roles, so the work
        // grows with the number of users.
        var userNames = await GetAllSoltaRoUserNames();

        var users = new List<SoltaRoUserDto>(userNames.Count);
        
        foreach (var userName in userNames)
        {
            // Roles starts empty. A user with no role rows, or whose detail row is no longer
            // found, still appears in the result.
            var soltaRoUserDetails = new SoltaRoUserDto
            {
                Roles = []
            };

            var dataService = GetSqlConnection();

            var usernameParameters = new List<SqlParameter>(1)
            {
                new("@userName", SqlDbType.NVarChar)
                {
                    Value = userName
                }
            };

            await using var sqlConnection = dataService.GetSqlConnection();
            await using var userInfoCommand = dataService.GetSqlCommandForQuery(sqlConnection, "select [UserName], [UserDisplayName], [MappedRelationalUserName], [MappedOLAPUserName], [IsAdministrator], [IsActive] from [Users] where [UserName] = @userName", usernameParameters);

            await sqlConnection.OpenAsync();

            await using (var userInfoReader = await userInfoCommand.ExecuteReaderAsync())
            {
                if (await userInfoReader.ReadAsync())
                {
                    // Nullable text columns use as string, so NULL becomes null. The bit columns
                    // are unboxed directly and throw if they are NULL.
                    soltaRoUserDetails.SoltaRoUserName = (string)userInfoReader["UserName"];
                    soltaRoUserDetails.OLAPUserName = (string)userInfoReader["UserName"];
                    soltaRoUserDetails.DisplayName = userInfoReader["UserDisplayName"] as string;
                    soltaRoUserDetails.RelationalUserName = userInfoReader["MappedRelationalUserName"] as string;
                    soltaRoUserDetails.OLAPUserName = userInfoReader["MappedOLAPUserName"] as string;
                    soltaRoUserDetails.IsSoltaRoAdministrator = (bool)userInfoReader["IsAdministrator"];
                    soltaRoUserDetails.IsActive = (bool)userInfoReader["IsActive"];
                }

                // This reader must be closed before the roles command runs on the same open
                // connection.
                await userInfoReader.CloseAsync();
            }

            var userRoleparameters = new List<SqlParameter>(1)
            {
                new("@userName", SqlDbType.NVarChar)
                {
                    Value = userName
                }
            };

            // Each row pairs one role name with one cube. Roles for the same cube, matched
            // ignoring case, are ORed into one flags value, so rows Save with CubeA and Post with
            // CubeA give a single CubeA entry holding Save | Post.
            await using (var userRolesCommand = dataService.GetSqlCommandForQuery(sqlConnection, "select [RoleName], [CubeName] " +
                                 " from [UserRoles] " +
                                 " join [Roles] ON [UserRoles].[RoleID] = [Roles].[RoleID] " +
                                 " join [Cubes] ON [UserRoles].[CubeID] = [Cubes].[CubeID] " +
                                 " where [UserName] = @userName", userRoleparameters))
            await using (var userRolesReader = await userRolesCommand.ExecuteReaderAsync())
            {
                while (await userRolesReader.ReadAsync())
                {
                    var roleString = (string)userRolesReader["RoleName"];
                    var cubeName = (string)userRolesReader["CubeName"];
                    try
                    {
                        // Enum.Parse throws for a role name that SoltaRoRole does not define, and
                        // the catch below drops only that row.
                        var role = (SoltaRoRole)Enum.Parse(typeof(SoltaRoRole), roleString);
                        var cubeRoles =
                            soltaRoUserDetails.Roles.FirstOrDefault(r =>
                                r.CubeName.Equals(cubeName, StringComparison.InvariantCultureIgnoreCase));
                        if (cubeRoles != null)
                        {
                            cubeRoles.Roles = cubeRoles.Roles | role;
                        }
                        else
                        {
                            soltaRoUserDetails.Roles.Add(new SoltaRoCubeRoleDto { CubeName = cubeName, Roles = role });
                        }
                    }
                    catch
                    {
                        /* Do nothing.... just skip.... we cant set roles for a cube when the context cube name is not defined! */
                    }
                }

                await userRolesReader.CloseAsync();
            }

            users.Add(soltaRoUserDetails);
        }

        return users;
    }

    /// <summary>
    /// Gets the intercompany consolidation nodes defined for a cube.
    /// </summary>
    /// <param name="cubeName">The name of the cube to fetch intercompany consolidation nodes for.</param>
    /// <returns>The list of intercompany consolidation nodes defined for the cube.</returns>
    public async Task<List<IntercoConsolidationNodeDto>> GetIntercompanyConsolidationNodes(string cubeName)
    {
        // Every returned node is marked as existing and valid without any further check. The query
        // has no ORDER BY.
        var intercoNodes = new List<IntercoConsolidationNodeDto>();

        var dataService = GetSqlConnection();

        var intercompanyHierarchyParameters = new List<SqlParameter>(1)
        {
            new("@cubeName", SqlDbType.NVarChar)
            {
                Value = cubeName
            }
        };

        await using var sqlConnection = dataService.GetSqlConnection();
        await using var sqlCommand = dataService.GetSqlCommandForQuery(sqlConnection, "select [TopMember], [DisplayName] " +
                                 " from [IntercompanyHierarchies] " +
                                 " join [Cubes] on [IntercompanyHierarchies].[CubeID] = [Cubes].[CubeID] " +
                                 " where [CubeName] = @cubeName", intercompanyHierarchyParameters);

        await sqlConnection.OpenAsync();
        await using var rdr = await sqlCommand.ExecuteReaderAsync();

        while (await rdr.ReadAsync())
            intercoNodes.Add(new IntercoConsolidationNodeDto
            {
                Exists = true,
                FriendlyName = (string)rdr["DisplayName"], 
                MemberName = (string)rdr["TopMember"],
                IsValid = true
            });

        await rdr.CloseAsync();

        return intercoNodes;
    }

    /// <summary>
    /// Throws SqlNotConnectedException only when a wrapper is returned and reports itself invalid.
    /// A null result from the data service is returned as is.
    /// </summary>
    private ISQLStoredConnection GetSqlConnection()
    {
        var dataService = _soltaRoDataService.GetSqlConnection();

        if (dataService?.GetIsValid() == false)
        {
            throw new SqlNotConnectedException();
        }

        return dataService;
    }

    /// <summary>
    /// If the given object is null then DbNull.Value is returned otherwise the object itself is returned.
    /// </summary>
    private object ConvertValueForSqlServerNullableField(object value)
    {
        return value ?? DBNull.Value;
    }

    /// <summary>
    /// Walks the XML with a forward-only reader and builds one dictionary entry per distinct
    /// setting ID, in document order.
    /// </summary>
    private Dictionary<string, SoltaRoSettingDto> LoadSettingValuesFromXml(XmlReader xmlSettings)
    {
        var settingValues = new Dictionary<string, SoltaRoSettingDto>();
        
        string settingId = null;
        string settingType = null;
        string settingDescription = null;
        string settingValue = null;
        
        xmlSettings.MoveToContent();

        while (xmlSettings.Read())
        {
            if (xmlSettings.NodeType == XmlNodeType.Element)
            {
                if (xmlSettings.LocalName == "FinIntelSetting")
                {
                    // If the ID attribute is missing, the reader stays on the element, whose Value
                    // is empty. The blank ID then sends this setting to the error log at its end
                    // tag.
                    xmlSettings.MoveToAttribute("ID");

                    settingId = xmlSettings.Value;

                    xmlSettings.MoveToElement(); //Moves the reader back to the element node.

                    // Clearing these stops a setting without a Type, Description or Value element
                    // from inheriting the previous setting's text.
                    settingType = null;
                    settingDescription = null;
                    settingValue = null;
                }

                // These are separate ifs, not else-ifs, because ReadElementContentAsString leaves
                // the reader on the node after the end tag. That node can already be the next
                // child element or the closing FinIntelSetting, so checking it in the same pass
                // keeps Type, Description and Value children, in that order, from being skipped by
                // the next Read.
                if (xmlSettings.LocalName == "Type")
                {
                    settingType = xmlSettings.ReadElementContentAsString();
                }

                if (xmlSettings.LocalName == "Description")
                {
                    settingDescription = xmlSettings.ReadElementContentAsString();
                }

                if (xmlSettings.LocalName == "Value")
                {
                    settingValue = xmlSettings.ReadElementContentAsString();
                }
            }

            if (xmlSettings.NodeType == XmlNodeType.EndElement && xmlSettings.LocalName == "FinIntelSetting")
            {
                // A setting is stored only with a non-blank ID and type. A repeated ID appends its
                // value to the existing list and keeps the first occurrence's type and
                // description, and that list is what the index parameter of the settings helpers
                // reads.
                if (string.IsNullOrWhiteSpace(settingId) == false && string.IsNullOrWhiteSpace(settingType) == false)
                {
                    if (settingValues.ContainsKey(settingId))
                    {
                        settingValues[settingId].SettingValues.Add(settingValue);
                    }
                    else
                    {
                        // Enum.Parse is case-sensitive and throws on an unknown type name. The
                        // exception leaves this method and is swallowed by the caller's catch, so
                        // the whole column yields no settings.
                        var type = (SettingType)Enum.Parse(typeof(SettingType), settingType);

                        var values = new List<string> { settingValue };

                        var setting = new SoltaRoSettingDto { SettingId = settingId, SettingDescription = settingDescription, SettingValues = values, Type = type };

                        settingValues.Add(settingId, setting);
                    }
                }
                else
                {
                    _logger.LogError("Encountered some Xml settings data that could not be parsed to a valid setting id.");
                }
            }
        }
        
        return settingValues;
    }
}
