/*
 * Serves the authenticated GET endpoint that lists SoltaRo cube definitions for clients. The
 * handler first fills the injected user session from the request's principal. It then reads the
 * SoltaRo cube models from the data service and keeps only those whose name matches an OLAP cube
 * name under the shared comparer. Each kept model is converted to a DTO. Conversion reads the
 * cube's account, company, other-company and journal metadata, builds one DTO per dimension, and
 * picks the special dimensions out of that list by name. A failure in either stage is logged and
 * answered with a 500 carrying the exception message.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Metadata;
using ElneNia.SoltaRo.Framework.Data.Configuration;
using ElneNia.Utils.Static.General;
using ElneNia.SoltaRo.Framework.Data.Data;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel.Types;
using ElneNia.Toolkit.Utils;
using DimensionJournalEntryType = ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel.Types.DimensionJournalEntryType;
using ElneNia.SoltaRo.WebApp;
using ElneNia.SoltaRo.WebApp.Controllers;

namespace ElneNia.SoltaRo.AppServer.Controllers;

[ApiController]
[Authorize]
[Route("soltaro/configuration")]
public class ConfigurationController : ControllerBase
{
    
    /// <summary>
    /// One static comparer instance is shared by all requests. It is used both to match SoltaRo
    /// cube names against OLAP names and to pick the account, company and other-company dimensions
    /// by name.
    /// </summary>
    private static readonly CaseAndSpaceInsensitiveComparer CaseAndSpaceInsensitiveComparer = new();

    #region Dependency Injection
    readonly ILogger<ConfigurationController> _logger;
    readonly ISoltaRoDataService _soltaRoDataService;
    readonly IAuthenticationService _authenticationService;
    /// <summary>
    /// Filled per request by PopulateUserSessionFromApiCall before the data service is queried.
    /// </summary>
    private readonly IUserSession _userSession;
    #endregion

    public ConfigurationController(
        ILogger<ConfigurationController> logger,
        ISoltaRoDataService soltaRoDataService,
        Microsoft.AspNetCore.Authentication.IAuthenticationService authenticationService,
        IUserSession userSession
    )
    {
        _logger = logger;
        _soltaRoDataService = soltaRoDataService;
        _authenticationService = authenticationService;
        _userSession = userSession;
    }

    [Authorize]
    [HttpGet("cubes")]
    [ProducesResponseType(typeof(List<CubeDefinitionDto>), 200)]
    [ProducesResponseType(401)]
    public async Task<ActionResult<List<CubeDefinitionDto>>> GetSoltaRoCubeDefinitions()
    {
        _logger.LogDebug("Retrieving all SoltaRo cube definitions.");

        try
        {
            // Runs in its own try block, so a session failure returns a 500 with a
            // session-specific message before any cube data is read.
            await ApiUtils.PopulateUserSessionFromApiCall(User, _userSession);
        }
        catch (Exception ex)
        {
            System.Console.WriteLine(ex);
            _logger.LogError(ex, "Encountered an error retrieving user session.");
            return StatusCode(500, $"Failed to retrieve cube user session: {ex.Message}.");
        }

        try
        {
            Dictionary<string, CubeModel> soltaRoCubes = _soltaRoDataService.GetSoltaRoCubes();
            // Capacity is the SoltaRo cube count, an upper bound, since cubes missing from OLAP
            // are dropped below.
            List<CubeDefinitionDto> cubeDefinitions = new(soltaRoCubes.Count);

            _logger.LogInformation("Getting cube definitions.");
            // The OLAP name list is fetched once per request; the Exists call inside the loop then
            // scans it for every SoltaRo cube.
            List<string> planningAnalyticsCubeNames = _soltaRoDataService.GetAllOLAPCubeNames();

            // We need to make sure that a SoltaRo Cube is actually an existing Cube on the OLAP Server, and if not, ignore it.
            foreach (KeyValuePair<string, CubeModel> cube in soltaRoCubes)
            {
                if (planningAnalyticsCubeNames.Exists(c => CaseAndSpaceInsensitiveComparer.Equals(cube.Key, c)))  // Check for Case-Insensitive since OLAP is Case Insensitive.
                {
                    cubeDefinitions.Add(ToCubeDefinition(cube.Value));
                }
                else
                {
                    // Skipped cubes make the response shorter than the SoltaRo set; for example, 5
                    // SoltaRo cubes with 1 missing on OLAP yield 4 definitions.
                    _logger.LogWarning($"The cube '{cube.Key}' exists in the underlying SoltaRo database, but no longer exists on the OLAP Server and will be ignored.");
                }
            }

            _logger.LogDebug($"Finished retrieving {cubeDefinitions.Count} SoltaRo cube definitions.");
            return Ok(cubeDefinitions);
        }
        catch (Exception ex)
        {
            System.Console.WriteLine(ex);
            _logger.LogError(ex, "Encountered an error retrieving cube definitions.");
            return StatusCode(500, $"Failed to retrieve cube definitions: {ex.Message}.");
        }
    }

    /// <summary>
    /// Convert SoltaRo Cube Model to Cube Definition Dto.
    /// </summary>
    /// <param name="cube">The Cube and associated Dimensions.</param>
    /// <returns>The resolved DTO.</returns>
    private static CubeDefinitionDto ToCubeDefinition(CubeModel cube)
    {
        // Extract a few bits of important data that will need to be sent to Office Clients for proper calculation of asynchronous functions.
        AccountDimensionMetadata accountDimensionMetadata = cube.GetMetadata<AccountDimensionMetadata>();
        CompanyDimensionMetadata companyDimensionMetadata = cube.GetMetadata<CompanyDimensionMetadata>();
        OtherCompanyDimensionMetadata otherCompanyDimensionMetadata = cube.GetMetadata<OtherCompanyDimensionMetadata>();
        CubeJEMetadata journalMetadata = cube.GetMetadata<CubeJEMetadata>();

        // Extract Dimensions + Metadata
        List<DimensionDefinitionDto> cubeDimensions = new();
        // One DTO per dimension, in the order of cube.Dimensions; the cube and display positions
        // travel separately in CubeOrdinal and CwOrdinal.
        foreach (DimensionModel dimension in cube.Dimensions)
        {
            DimensionJEMetadata dimensionMetadata = dimension.GetMetadata<DimensionJEMetadata>();

            cubeDimensions.Add(new()
            {
                Name = dimension.Name,
                CanFilter = dimensionMetadata.CanFilter,
                Type = GetDimensionType(dimension.JEType),
                CubeOrdinal = dimension.CubeOrder,
                CwOrdinal = dimension.DisplayOrder,
                JournalSubset = dimensionMetadata.Subset,
                JournalSubsetAlias = dimensionMetadata.SubsetAliasOverride
            });
        }

        // IsValidConfiguration is set to true for every DTO this method builds. AccountDimension,
        // CompanyDimension and OtherCompanyDimension point at the same objects held in
        // CubeDimensions. Each is null when no dimension name matches the metadata name, and is
        // the first match when several do.
        return new()
        {
            Name = cube.Name,
            IsValidConfiguration = true,
            PrecisionSetting = journalMetadata.JEPrecision,
            CubeDimensions = cubeDimensions,
            AccountDimension = cubeDimensions.FirstOrDefault(dimension => CaseAndSpaceInsensitiveComparer.Equals(dimension.Name, accountDimensionMetadata.DimensionName)),
            CompanyDimension = cubeDimensions.FirstOrDefault(dimension => CaseAndSpaceInsensitiveComparer.Equals(dimension.Name, companyDimensionMetadata.DimensionName)),
            OtherCompanyDimension = cubeDimensions.FirstOrDefault(dimension => CaseAndSpaceInsensitiveComparer.Equals(dimension.Name, otherCompanyDimensionMetadata.DimensionName)),
        };
    }

    private static DimensionType GetDimensionType(DimensionJournalEntryType dimensionJEType)
    {
        // Only Numeric and Text have direct counterparts; every other journal-entry type falls
        // through to Adhoc.
        return dimensionJEType switch
        {
            DimensionJournalEntryType.Numeric => DimensionType.Numeric,
            DimensionJournalEntryType.Text => DimensionType.Text,
            _ => DimensionType.Adhoc,
        };
    }

}
