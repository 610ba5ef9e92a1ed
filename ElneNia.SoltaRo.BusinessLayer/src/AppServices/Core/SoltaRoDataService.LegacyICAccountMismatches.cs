/*
 * Builds the list of intercompany balance records for one elimination hierarchy of a cube, as one
 * partial piece of SoltaRoDataService. GetICAccountMismatches first checks the session elements
 * and the cube's configuration against the OLAP server, and throws
 * CubeConfigurationInvalidException or IntercoNotEnabledException at the first problem. It then
 * gathers the intercompany account pairs, the leaf and rollup companies of the hierarchy, the
 * partner companies and the per-dimension subsets. From these it builds one MDX query per account
 * pair and hands each to the server's GetOLAPIntercompanyTransactions. The results then get an
 * elimination company from their common parents, are filtered, and have alias display names filled
 * in before they are returned.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Data;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Metadata;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.OLAP;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Profile;
using ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Elements;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Metadata;
using ElneNia.SoltaRo.BusinessLayer.Utils;
using ElneNia.SoltaRo.BusinessLayer.Utils.Serialization;
using ElneNia.SoltaRo.BusinessLayer.Utils.Settings;
using ElneNia.SoltaRo.BusinessLayer.Utils.TM1;
using ElneNia.SoltaRo.DataLayer.Data;
using ElneNia.SoltaRo.Framework.Constants;
using ElneNia.SoltaRo.Framework.Data.Data;
using ElneNia.SoltaRo.Framework.Data.ExchangeRate;
using ElneNia.SoltaRo.Framework.Data.Globalization;
using ElneNia.SoltaRo.Framework.Data.Interco;
using ElneNia.SoltaRo.Framework.Data.Journal;
using ElneNia.SoltaRo.Framework.Data.Report;
using ElneNia.SoltaRo.Framework.Query.SoltaRo;
using ElneNia.SoltaRo.Framework.Query.Excel;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel.Types;
using ElneNia.SoltaRo.Plugin.Common.Exceptions;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.SoltaRo.Plugin.Common.Utils.Kpi;
using ElneNia.SoltaRo.Plugin.Common.Utils.Kpi.Exceptions;
using ElneNia.SoltaRo.Plugin.Common.Utils.Kpi.ExposedModels;
using ElneNia.SoltaRo.Plugin.TM1.Server.Core.REST.Query.Exception;
using ElneNia.SoltaRo.Plugin.TM1.Server.Core.REST.Query.Model.General;
using ElneNia.SoltaRo.Plugin.TM1.Server.Core.Utils;
using ElneNia.SoltaRo.Web.Common.Utils;
using ElneNia.TM1.REST.Server.RESTUtils;
using ElneNia.TM1.REST.Server.Utils;
using ElneNia.Utils.Json;
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User.Roles;
using ElneNia.SoltaRo.Framework.Data.Workbook;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.Response;
using ElneNia.SoltaRo.Plugin.Common.Utils.Workbook.Exceptions;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core
{
    public partial class SoltaRoDataService : ISoltaRoDataService, IDisposable
    {
        /// <summary>
        /// Each returned record is one company/partner/account-pair balance from the cube. The
        /// record keeps its elimination company, and its display names are replaced with aliases
        /// where a subset alias is configured.
        /// </summary>
        public async Task<List<IntercoBalanceReconciliationDto>> GetICAccountMismatches(
            string cubeName,
            string intercoHierarchyTopMemberName,
            List<SessionElement> sessionElements)
        {
            HashSet<string> elementNamesFromNonLeaves = [];

            CubeModel cubeModel = await GetSoltaRoCube(cubeName);
            IntercoTM1Service server = GetImpersonatingOrDefaultServer();
            await GetCubeAppRoles(cubeName);

            // The precision comes from the cube's journal-entry metadata and is passed to
            // GetOLAPIntercompanyTransactions for every account pair.
            int jeDecimalPrecision = GeneralUtilities.GetJournalEntryPrecisionForJournals(cubeModel.GetMetadata<CubeJEMetadata>().JEPrecision);

            // Dimensions are split by JEType. None dimensions must be pinned by the session,
            // Credit dimensions are grouped with them into noJeDimensions, and Debit dimensions
            // form jeDimensions. Only the names of the last two lists reach the transaction query.
            List<DimensionModel> dimensions = cubeModel.Dimensions.ToList();
            List<DimensionModel> otherDimensionsToValidate = dimensions
                .Where(dimension => dimension.JEType == DimensionJournalEntryType.None)
                .ToList();
            List<DimensionModel> jdeDimensions = dimensions
                .Where(dimension => dimension.JEType == DimensionJournalEntryType.Credit)
                .ToList();
            List<DimensionModel> noJeDimensions = new List<DimensionModel>(otherDimensionsToValidate);
            noJeDimensions.AddRange(jdeDimensions.ToList());

            List<DimensionModel> jeDimensions = dimensions
                .Where(dimension => dimension.JEType == DimensionJournalEntryType.Debit)
                .ToList();

            CubeJEMetadata cubeJeSettings = cubeModel.GetMetadata<CubeJEMetadata>();
            CubeICElimsMetadata icCube = cubeModel.GetMetadata<CubeICElimsMetadata>();

            AddActiveUserToSqlDB();

            // ToDictionary throws ArgumentException if two session elements name the same
            // dimension, so the request fails before any validation.
            Dictionary<string, string> sessionElementsByDimension = sessionElements
                .ToDictionary(elem => elem.DimensionName, elem => elem.ElementName);

            ValidateSessionDimensionsInRequest(
                otherDimensionsToValidate,
                sessionElements
                    .ToDictionary(elem => elem.DimensionName, elem => elem.ElementName)
            );

            // memberList holds the validated session members for the None-type dimensions and is
            // passed unchanged to every transaction query.
            List<SoltaRoMemberDto> memberList = ValidateMemberList(
                server,
                otherDimensionsToValidate,
                sessionElementsByDimension
            );

            // The server-side configuration check runs before the IC-enabled check. A cube with
            // intercompany disabled can therefore still fail here first with a configuration
            // error.
            await VerifyCubeConfigurationAgainstOLAPServer(cubeModel, server);


            if (!cubeModel.IsICElimsEnabled)
            {
                throw new IntercoNotEnabledException(cubeName);
            }

            AccountDimensionMetadata accountSettings = cubeModel.GetMetadata<AccountDimensionMetadata>();
            CompanyDimensionMetadata companyDimensionSettings = cubeModel.GetMetadata<CompanyDimensionMetadata>();
            OtherCompanyDimensionMetadata otherCompanyDimensionSettings = cubeModel.GetMetadata<OtherCompanyDimensionMetadata>();

            // Both the company and partner company dimensions must be configured and must also be
            // among the cube's dimensions, matched by exact name. For example, a configured name
            // of "Company" does not match a cube dimension called "company".
            if (companyDimensionSettings == null ||
                string.IsNullOrWhiteSpace(companyDimensionSettings.DimensionName) ||
                !dimensions.Any(dimension => dimension.Name == companyDimensionSettings.DimensionName)
                )
            {
                throw new CubeConfigurationInvalidException(
                    $"The company dimension for cube '{cubeName}' is either unspecified or does not exist on the TM1 server.");
            }

            if (otherCompanyDimensionSettings == null ||
                string.IsNullOrWhiteSpace(otherCompanyDimensionSettings.DimensionName) ||
                !dimensions.Any(dimension => dimension.Name == otherCompanyDimensionSettings.DimensionName)
                )
            {
                throw new CubeConfigurationInvalidException(
                    $"The partner company dimension for cube '{cubeName}' is either unspecified or does not exist on the TM1 server.");
            }

            // These attribute names come from cube metadata. Each one is checked below against the
            // live attribute list before any query uses it.
            string accountDimensionName = accountSettings.DimensionName;
            string companyDimensionName = companyDimensionSettings.DimensionName;
            string partnerCompanyDimensionName = otherCompanyDimensionSettings.DimensionName;

            string jeAccTypeAttributeName = accountSettings.AccountTypeAttribute;
            string isICAcctAttributeName = accountSettings.IsICAccountAttribute;
            string checkAgreeAttributeName = accountSettings.CheckAgreeAttribute;
            string correspondingAcctAttributeName = accountSettings.CorrespondingAccountAttribute;
            string oobAcctAttributeName = accountSettings.OutOfBalanceAccountAttribute;
            string eliminationCompanyAttributeName = companyDimensionSettings.EliminationCompanyAttribute;

            // Attributes are read once per dimension and reused for all of the existence checks
            // that follow.
            List<SoltaRoMemberAttributeDto> accDimAttributes =
                GetOLAPDimensionAttributes(accountDimensionName);

            List<SoltaRoMemberAttributeDto> compDimAttributes =
                GetOLAPDimensionAttributes(companyDimensionName);

            // Each check is an exact, case-sensitive name match. A blank or missing configured
            // name matches nothing and throws, and the message then shows empty quotes.
            if (!accDimAttributes.Any(attribute => attribute.Name == jeAccTypeAttributeName))
            {
                throw new CubeConfigurationInvalidException(
                    $"The '{jeAccTypeAttributeName}' attribute for account dimension '{accountDimensionName}' is either unspecified or does not exist on the TM1 server.");
            }

            if (!accDimAttributes.Any(attribute => attribute.Name == isICAcctAttributeName))
            {
                throw new CubeConfigurationInvalidException(
                    $"The '{isICAcctAttributeName}' attribute for account dimension '{accountDimensionName}' is either unspecified or does not exist on the TM1 server.");
            }

            if (!accDimAttributes.Any(attribute => attribute.Name == checkAgreeAttributeName))
            {
                throw new CubeConfigurationInvalidException(
                    $"The '{checkAgreeAttributeName}' attribute for account dimension '{accountDimensionName}' is either unspecified or does not exist on the TM1 server.");
            }

            if (!accDimAttributes.Any(attribute => attribute.Name == correspondingAcctAttributeName))
            {
                throw new CubeConfigurationInvalidException(
                    $"The '{correspondingAcctAttributeName}' attribute for account dimension '{accountDimensionName}' is either unspecified or does not exist on the TM1 server.");
            }

            if (!accDimAttributes.Any(attribute => attribute.Name == oobAcctAttributeName))
            {
                throw new CubeConfigurationInvalidException(
                    $"The '{oobAcctAttributeName}' attribute for account dimension '{accountDimensionName}' is either unspecified or does not exist on the TM1 server.");
            }

            if (!compDimAttributes.Any(attribute => attribute.Name == eliminationCompanyAttributeName))
            {
                throw new CubeConfigurationInvalidException(
                    $"The '{eliminationCompanyAttributeName}' attribute for company dimension '{companyDimensionName}' is either unspecified or does not exist on the TM1 server.");
            }

            SoltaRoMemberDto intercoMember = server.GetSingleOLAPDimensionMember(companyDimensionName, intercoHierarchyTopMemberName);
            List<IntercoConsolidationNodeDto> intercoNodes = await GetIntercoNodes(cubeName);

            // The top member must be one of the cube's configured interco nodes. This match uses
            // _comparer, unlike the == comparisons above.
            if (!intercoNodes.Any(node => _comparer.Equals(node.Name, intercoHierarchyTopMemberName)))
            {
                throw new CubeConfigurationInvalidException(
                    $"The element '{intercoHierarchyTopMemberName}' in company dimension '{companyDimensionName}' is not defined as an elimination hierarchy in this cube.");
            }

            // Subsets are keyed by dimension name. The same dictionary later supplies the account
            // and company aliases, the column and slicer split, and the alias lookups. Indexing it
            // with a dimension that has no entry throws KeyNotFoundException.
            Dictionary<string, SoltaRoSubsetDto> subsets = GetICSubsetDefinitions(cubeModel, server);

            Dictionary<string, IntercoIgnoreMatchMappingDto> ignoreMatchMappings =
                GetICIgnoreMatchDefinitions(cubeModel, server, subsets);

            // A single invalid ignore-match definition fails the whole request, even if its
            // dimension would not otherwise affect the query.
            if (ignoreMatchMappings.Values.Any(mapping => !mapping.IgnoreUsingRollupMember.IsValid
                                                          || !mapping.PostToLeafMember.IsValid))
            {
                throw new CubeConfigurationInvalidException(
                    $"One or more intercompany no match definitions are invalid for cube '{cubeName}'.");
            }

            string accountDimAlias = subsets[accountDimensionName].Alias;

            // Each returned mapping pairs an account with its corresponding account. The loop
            // further down issues one query per mapping, so the number of server round trips grows
            // with this list.
            List<IntercoAccountMappingDto> intercoAccounts =
                GetICAccounts(server,
                    subsets[accountDimensionName],
                    accountDimensionName,
                    jeAccTypeAttributeName,
                    isICAcctAttributeName,
                    checkAgreeAttributeName,
                    correspondingAcctAttributeName,
                    oobAcctAttributeName,
                    accountDimAlias);


            string companyDimAlias = subsets[companyDimensionName].Alias;

            List<SoltaRoMemberDto> eliminationCompanyLeaves =
                GetLeafCompaniesInHierarchy(server, companyDimensionName, intercoHierarchyTopMemberName, companyDimAlias);

            List<SoltaRoMemberDto> eliminationCompanyRollups =
                GetRollupCompaniesInHierarchy(server, companyDimensionName, intercoHierarchyTopMemberName, companyDimAlias);


            // The duplicate check compares the count with the distinct name count. For example,
            // rollups A, B, A give 3 against 2, so the request throws.
            if (eliminationCompanyRollups.Count != eliminationCompanyRollups.Select(company => company.Name).Distinct().Count())
            {
                throw new CubeConfigurationInvalidException(
                    $"One or more rollups in the '{companyDimensionName}' dimension appear more than once in the hierarchy '{intercoHierarchyTopMemberName}'.");
            }

            if (eliminationCompanyLeaves.Count != eliminationCompanyLeaves.Select(company => company.Name).Distinct().Count())
            {
                throw new CubeConfigurationInvalidException(
                    $"One or more leaf elements in the '{companyDimensionName}' dimension appear more than once in the hierarchy '{intercoHierarchyTopMemberName}'.");
            }

            // The partner companies are derived from the hierarchy's leaf companies, so the
            // partner columns cover only partners that appear under the same hierarchy.
            List<SoltaRoMemberDto> partnerCompaniesInHierarchy =
                GetPartnerCompaniesInHierarchy(server, partnerCompanyDimensionName, eliminationCompanyLeaves, subsets[partnerCompanyDimensionName]);

            List<SoltaRoMemberDto> eliminationCompanyLeavesToIterate =
                eliminationCompanyLeaves
                    .Where(node => !elementNamesFromNonLeaves.Contains(node.Name))
                    .ToList();

            // The mapping is keyed by rollup name. It must hold at least one entry, or the check
            // below throws, because assignment later in the method looks parents up in it.
            Dictionary<string, SoltaRoMemberDto> eliminationCompanyMappings =
                GetEliminationCompanyMappings(
                    eliminationCompanyRollups,
                    eliminationCompanyAttributeName,
                    server,
                    companyDimensionName
                );

            if (eliminationCompanyMappings.Count == 0)
            {
                throw new CubeConfigurationInvalidException(
                    $"No rollups in the '{companyDimensionName}' dimension's '{intercoHierarchyTopMemberName}' hierarchy have a valid elimination company mapping.");
            }

            // Only rollups that have an elimination company mapping can serve as common parents.
            // The filter keeps the original rollup order.
            List<SoltaRoMemberDto> companiesWithEliminationCompany = eliminationCompanyRollups
                .Where(company => eliminationCompanyMappings.ContainsKey(company.Name))
                .ToList();

            // The result is keyed by a company/partner lookup key and is read when elimination
            // companies are assigned after the queries.
            Dictionary<string, List<SoltaRoMemberDto>> commonEliminationCompanyParents =
                GetCommonEliminationCompanyParents(
                    companiesWithEliminationCompany,
                    eliminationCompanyLeavesToIterate,
                    server,
                    companyDimensionName
                );

            _logger.LogDebug($"Common Elimination Company parents:\r\n{FormatCommonEliminationCompanyParents(commonEliminationCompanyParents)}");

            // subsetDefns feeds the cross-joined column axis and whereMDXList feeds the slicer.
            // The two name lists record which dimension went to which part of the query.
            List<IntercoBalanceReconciliationDto> mismatches = [];
            List<string> subsetDefns = [];
            List<string> subsetDimNames = [];
            List<string> whereMDXList = [];
            List<string> mappedSubsetNames = [];

            // Each subset dimension goes to exactly one place, and the first matching branch wins.
            // The account dimension is skipped because it forms the row axis. Session-pinned
            // dimensions are checked before the company and partner checks, so a dimension that is
            // both goes to the slicer.
            foreach (KeyValuePair<string, SoltaRoSubsetDto> subset in subsets)
            {
                string subsetDimensionName = subset.Key;
                SoltaRoSubsetDto memberSubset = subset.Value;

                if (_comparer.Equals(accountDimensionName, subsetDimensionName))
                {
                    continue;
                }

                if (otherDimensionsToValidate.Any(dimension => dimension.Name == subsetDimensionName))
                {
                    // The dimension name is compared here with ==, while the branch tests use
                    // _comparer. A session element that differs only by case is therefore reported
                    // as missing.
                    SessionElement sessionElem = sessionElements.FirstOrDefault(element => element.DimensionName == subsetDimensionName);

                    if (sessionElem == null)
                    {
                        throw new CubeConfigurationInvalidException($"The session element for dimension '{subsetDimensionName}' is missing.");
                    }

                    // This builds a member unique name of the form
                    // [dimension].[hierarchy].[element] from the session element. Each part is
                    // bracket-encoded so that names containing ] stay valid MDX.
                    whereMDXList.Add(
                        $"[{RESTTools.EncodeBracketedObjectNameForMdx(sessionElem.DimensionName)}].[{RESTTools.EncodeBracketedObjectNameForMdx(sessionElem.HierarchyName)}].[{RESTTools.EncodeBracketedObjectNameForMdx(sessionElem.ElementName)}]"
                    );

                    mappedSubsetNames.Add(subsetDimensionName);
                }
                else if (_comparer.Equals(companyDimensionName, subsetDimensionName))
                {
                    // The company columns are restricted to the hierarchy's leaf companies rather
                    // than the subset's own definition.
                    subsetDefns.Add(
                        GetMdxSetForElementList(companyDimensionName, companyDimensionName, eliminationCompanyLeavesToIterate)
                    );

                    subsetDimNames.Add(subsetDimensionName);
                }
                else if (_comparer.Equals(partnerCompanyDimensionName, subsetDimensionName))
                {
                    subsetDefns.Add(
                        GetMdxSetForElementList(partnerCompanyDimensionName, partnerCompanyDimensionName, partnerCompaniesInHierarchy)
                    );

                    subsetDimNames.Add(subsetDimensionName);
                }
                else if (ignoreMatchMappings.TryGetValue(subsetDimensionName, out IntercoIgnoreMatchMappingDto ignoreMatchMapping) && ignoreMatchMapping.IsValid)
                {
                    // The dimension name is used as the hierarchy name here, and the slice is
                    // taken at the ignore-match rollup member. Mappings that fail IsValid drop to
                    // the else branch and become ordinary column sets.
                    whereMDXList.Add(
                        $"[{RESTTools.EncodeBracketedObjectNameForMdx(ignoreMatchMapping.DimensionName)}].[{RESTTools.EncodeBracketedObjectNameForMdx(ignoreMatchMapping.DimensionName)}].[{RESTTools.EncodeBracketedObjectNameForMdx(ignoreMatchMapping.IgnoreUsingRollupMember.Name)}]"
                    );

                    mappedSubsetNames.Add(subsetDimensionName);
                }
                else
                {
                    // Any other dimension contributes its configured subset as a column set.
                    subsetDefns.Add(
                        GetMdxSetForSubset(subsetDimensionName, memberSubset)
                    );

                    subsetDimNames.Add(subsetDimensionName);
                }
            }

            // The column sets are cross-joined. For example, sets S1 and S2 give "S1 * S2", which
            // is wrapped in braces later. The slicer lists the pinned members in a single tuple.
            string mdxColumns = string.Join(" * ", subsetDefns);
            string mdxWhereClause = $"WHERE ( {string.Join(", ", whereMDXList)} )";

            // The metadata tolerance type is mapped onto the query's type. Absolute and Percentage
            // map directly, and any other value becomes Both.
            IntercoToleranceType jeTolerance = icCube.Type == ICElimsToleranceType.Absolute ?
                IntercoToleranceType.Absolute :
                icCube.Type == ICElimsToleranceType.Percentage
                    ? IntercoToleranceType.Percentage
                    : IntercoToleranceType.Both;

            Stopwatch sw = new Stopwatch();
            sw.Start();
            foreach (IntercoAccountMappingDto account in intercoAccounts)
            {
                // The hierarchy is assumed to share the dimension's name, and both the dimension
                // and hierarchy parts of each row member use it.
                string accountHierarchy = RESTTools.EncodeBracketedObjectNameForMdx(accountDimensionName);

                // The row axis holds exactly two members, the IC account and its corresponding
                // account, so each query returns both sides of one account pair.
                string mdxRowDefns = $"{{ [{accountHierarchy}].[{accountHierarchy}].[{RESTTools.EncodeBracketedObjectNameForMdx(account.Account.Name)}], [{accountHierarchy}].[{accountHierarchy}].[{RESTTools.EncodeBracketedObjectNameForMdx(account.CorrespondingAccount.Name)}] }}";
                // NON EMPTY drops empty column tuples. TM1IGNORE_BADTUPLES is a TM1 MDX keyword
                // that lets the query skip column combinations the server rejects. The slicer is
                // shared by every account.
                string mdxQuery = $"SELECT NON EMPTY TM1IGNORE_BADTUPLES {{ {mdxColumns} }} ON 0, {{ {mdxRowDefns} }} ON 1 FROM [{RESTTools.EncodeBracketedObjectNameForMdx(cubeModel.Name)}] {mdxWhereClause}";

                _logger.LogDebug($"MDX Query for IC account '{account.Account.Name}': {mdxQuery}");

                Stopwatch sw2 = new Stopwatch();
                sw2.Start();
                // Each call returns the records for one account pair, and AddRange accumulates
                // them. The shared configuration, subsets and tolerances are passed again on every
                // iteration.
                mismatches.AddRange(server.GetOLAPIntercompanyTransactions(cubeName, intercoHierarchyTopMemberName, memberList, noJeDimensions.Select(dimension => dimension.Name).ToList(), jeDimensions.Select(dimension => dimension.Name).ToList(), ignoreMatchMappings, subsets, companyDimensionName, partnerCompanyDimensionName, account, jeDecimalPrecision, jeTolerance, icCube.Tolerance1, icCube.Tolerance2, mdxQuery));
                sw2.Stop();
                _logger.LogDebug($"GetOLAPIntercompanyTransactions took {sw2.ElapsedMilliseconds} ms for account '{account.Account.Name}' and '{account.CorrespondingAccount.Name}'.");
            }
            sw.Stop();
            _logger.LogDebug($"GetOLAPIntercompanyTransactions took {sw.ElapsedMilliseconds} ms for all accounts.");

            // Assign Elimination Company to each transaction in mismatches
            foreach (IntercoBalanceReconciliationDto transaction in mismatches)
            {
                // The key is built from the company and partner names. It only finds an entry if
                // the dictionary uses the same key form.
                string lookupKey = GetLookupKeyForEliminationCompanyMapping(transaction.Company.Name, transaction.PartnerCompany.Name);
                if (commonEliminationCompanyParents.TryGetValue(lookupKey, out var parents))
                {
                    // A null parent list is treated as empty. Parents are tried in ascending Level
                    // order and the first one with a non-blank mapping wins. For example, parents
                    // at levels 3 and 1 are checked level 1 first, so the closest rollup above the
                    // leaves decides.
                    foreach (var parent in (parents ?? new List<SoltaRoMemberDto>(0)).OrderBy(e => e.Level))
                    {
                        if (eliminationCompanyMappings.TryGetValue(parent.Name, out var eliminationCompanyMapping))
                        {
                            if (string.IsNullOrWhiteSpace(eliminationCompanyMapping?.Name)) continue;
                            // The new member takes its dimension from the transaction's company.
                            // IsLeaf is true only when the mapped member's Level is 0.
                            var eliminationCompany = new IntercoMemberDto
                            {
                                DimensionName = transaction.Company.DimensionName,
                                DisplayName = eliminationCompanyMapping.DisplayName,
                                IsLeaf = eliminationCompanyMapping.Level == 0,
                                IsValid = true,
                                Name = eliminationCompanyMapping.Name,
                            };
                            transaction.EliminationCompany = eliminationCompany;
                            break;
                        }
                    }
                    // When no parent yields a usable mapping, the elimination company is left
                    // unset and only a warning is logged. The record is not dropped here.
                    if (transaction.EliminationCompany is null)
                    {
                        _logger.LogWarning($"No elimination company found for intercompany transaction with company '{transaction.Company.Name}' and partner company '{transaction.PartnerCompany.Name}' using common parents.");
                    }
                    else
                    {
                        _logger.LogDebug($"Found elimination company '{transaction.EliminationCompany.Name}' for intercompany transaction with company '{transaction.Company.Name}' and partner company '{transaction.PartnerCompany.Name}'.");
                    }
                }
                else
                {
                    _logger.LogWarning($"No common parents found for intercompany transaction with company '{transaction.Company.Name}' and partner company '{transaction.PartnerCompany.Name}'.");
                    continue;
                }
            }

            _logger.LogDebug($"Start filtering out entries with missing or invalid IC Account, Corresponding Account, Elimination Company, or Company. Starting total: {mismatches.Count}");
            // According to its log message, this filter removes records with missing or invalid
            // dimension members, including an elimination company. It runs before the zero-balance
            // filter.
            mismatches = mismatches.Where(t => !t.HasIncompleteDimensionMembers()).ToList();
            _logger.LogDebug($"Finished filtering out entries with missing or invalid IC Account, Corresponding Account, Elimination Company, or Company. Ending total: {mismatches.Count}");

            _logger.LogDebug($"Start filtering out valid zero-valued entries and entries with CheckAgree=N that have no IC Account balance. Starting total: {mismatches.Count}");
            // According to its log message, this removes zero-valued records and CheckAgree=N
            // records that have no IC account balance.
            mismatches = mismatches.Where(t => !t.IsBalanceToEliminateZero()).ToList();
            _logger.LogDebug($"Finished filtering out zero-valued entries and entries with CheckAgree=N that have no IC Account balance. Ending total: {mismatches.Count}");

            _logger.LogDebug($"Start updating alias display names, where specified, in all transactions to be returned: {mismatches.Count}");
            // Only subsets with a non-blank alias take part in the display-name replacement.
            // Dimensions whose alias is blank keep their names.
            Dictionary<string, string> subsetAliasesByDimensionNames = subsets
                .Where(subset => !string.IsNullOrWhiteSpace(subset.Value.Alias))
                .ToDictionary(subset => subset.Key, subset => subset.Value.Alias);
            foreach (IntercoBalanceReconciliationDto transaction in mismatches)
            {
                // A full multi-line dump of each record is written at debug level before its
                // aliases are applied, so the logged display names are the pre-alias values.
                StringBuilder sb = new StringBuilder();
                sb.AppendLine($"Interco Balance Details:");
                sb.AppendLine($"  Id: {transaction.InternalId ?? "N/A"}");
                sb.AppendLine($"  Company: {transaction.Company?.DisplayName ?? transaction.Company?.Name ?? "N/A"}");
                sb.AppendLine($"  Partner Company: {transaction.PartnerCompany?.DisplayName ?? transaction.PartnerCompany?.Name ?? "N/A"}");
                sb.AppendLine($"  Elimination Company: {transaction.EliminationCompany?.DisplayName ?? transaction.EliminationCompany?.Name ?? "N/A"}");
                sb.AppendLine($"  Other dimensions read: {string.Join(',', transaction.OtherDimensionReadMembers.Select(kvp => $"[{kvp.Key}].[{kvp.Value?.Name}]").ToList())}");
                sb.AppendLine($"  Other dimensions post: {string.Join(',', transaction.OtherDimensionPostMembers.Select(kvp => $"[{kvp.Key}].[{kvp.Value?.Name}]").ToList())}");
                sb.AppendLine($"  Check Agree: {transaction.CheckAgree}");
                sb.AppendLine($"  Intercompany Account: {transaction.IntercompanyAccount?.DisplayName ?? transaction.IntercompanyAccount?.Name ?? "N/A"}");
                sb.AppendLine($"  Amount: {transaction.Amount}");
                sb.AppendLine($"  Corresponding Account: {transaction.CorrespondingAccount?.DisplayName ?? transaction.CorrespondingAccount?.Name ?? "N/A"}");
                sb.AppendLine($"  Corresponding Amount: {transaction.CorrespondingAmount}");
                sb.AppendLine($"  Offset Account: {transaction.OffsetAccount?.DisplayName ?? transaction.OffsetAccount?.Name ?? "N/A"}");
                sb.AppendLine($"  Offset Amount: {transaction.OffsetAmount}");
                sb.AppendLine($"  Is Valid: {transaction.GetIsValid()}");
                sb.AppendLine($"  Invalid Reasons: {transaction.GetIsInvalidReasons()}");
                _logger.LogDebug(sb.ToString());
                foreach (var kvp in transaction.OtherDimensionPostMembers)
                {
                    // Members marked invalid, or whose dimension has no subset alias, are skipped.
                    // The lookup uses the member's own DimensionName rather than the dictionary
                    // key.
                    if (!kvp.Value.IsValid || !subsetAliasesByDimensionNames.TryGetValue(kvp.Value.DimensionName, out string subsetAlias)) continue;

                    // Each alias lookup calls the server for one member, so the cost grows with
                    // the number of records times the number of their members.
                    SoltaRoMemberDto member = server.GetSingleOLAPDimensionMember(kvp.Value.DimensionName, kvp.Value.Name);
                    if (member != null && member.AttributeValues.TryGetValue(subsetAlias, out string postDimMemberAlias))
                    {
                        // A blank alias value falls back to the member name. If the attribute is
                        // missing entirely, DisplayName stays as it was.
                        kvp.Value.DisplayName = !string.IsNullOrWhiteSpace(postDimMemberAlias) ?
                                postDimMemberAlias
                            :
                                kvp.Value.Name;
                    }
                }
                foreach (var kvp in transaction.OtherDimensionReadMembers)
                {
                    if (!kvp.Value.IsValid || !subsetAliasesByDimensionNames.TryGetValue(kvp.Value.DimensionName, out string subsetAlias)) continue;

                    SoltaRoMemberDto member = server.GetSingleOLAPDimensionMember(kvp.Value.DimensionName, kvp.Value.Name);
                    if (member != null && member.AttributeValues.TryGetValue(subsetAlias, out string readDimMemberAlias))
                    {
                        kvp.Value.DisplayName = !string.IsNullOrWhiteSpace(readDimMemberAlias) ?
                                readDimMemberAlias
                            :
                                kvp.Value.Name;
                    }
                }
                // The company alias is keyed by the configured company dimension name, while the
                // partner alias below uses the partner member's own DimensionName.
                if (transaction.Company.IsValid && subsetAliasesByDimensionNames.TryGetValue(companyDimensionName, out string companySubsetAlias))
                {
                    SoltaRoMemberDto member = server.GetSingleOLAPDimensionMember(companyDimensionName, transaction.Company.Name);
                    if (member != null && member.AttributeValues.TryGetValue(companySubsetAlias, out string companyDimMemberAlias))
                    {
                        transaction.Company.DisplayName = !string.IsNullOrWhiteSpace(companyDimMemberAlias) ?
                                companyDimMemberAlias
                            :
                                transaction.Company.Name;
                    }
                }
                if (transaction.PartnerCompany.IsValid && subsetAliasesByDimensionNames.TryGetValue(transaction.PartnerCompany.DimensionName, out string partnerCompanySubsetAlias))
                {
                    SoltaRoMemberDto member = server.GetSingleOLAPDimensionMember(transaction.PartnerCompany.DimensionName, transaction.PartnerCompany.Name);
                    if (member != null && member.AttributeValues.TryGetValue(partnerCompanySubsetAlias, out string partnerCompanyDimMemberAlias))
                    {
                        transaction.PartnerCompany.DisplayName = !string.IsNullOrWhiteSpace(partnerCompanyDimMemberAlias) ?
                                partnerCompanyDimMemberAlias
                            :
                                transaction.PartnerCompany.Name;
                    }
                }
            }
            _logger.LogDebug($"Finished updating alias display names, where specified, in all transactions to be returned: {mismatches.Count}");

            // The list holds only records that passed both filters, with aliases applied. It may
            // be empty when no pair has a mismatch.
            return mismatches;
        }
    }
}
