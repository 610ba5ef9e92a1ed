/*
 * Finds interco balance discrepancies for a cube that has eliminations metadata. Both methods load
 * the cube, open one OLAP connection, and query the KVC cube and the ELIMS cube with the same
 * dimension list and session restrictions. Each KVC key row is compared with the value read after
 * its rate element is swapped for a rollup element. Rows whose difference reaches a tolerance
 * become IntercoBalanceReconciliationDto items that also carry ELIM values. The second method
 * repeats that pipeline and then builds a consolidation tree from partner-company and
 * elimination-company hierarchies. Both rely on the partial class's shared fields Database,
 * _metadata, _user, _logger, _techBuildSetup, _environment and _comparer.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Configuration;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Configuration.Model.Member;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Exceptions;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Metadata;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Server;
using ElneNia.SoltaRo.BusinessLayer.AppServices.TM1.MDX;
using ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession;
using ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Elements;
using ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Roles;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Metadata;
using ElneNia.SoltaRo.Framework.Data.Access;
using ElneNia.SoltaRo.Framework.Data.Access.Navigation;
using ElneNia.SoltaRo.Framework.Data.Access.Query;
using ElneNia.SoltaRo.Framework.Data.Data;
using ElneNia.SoltaRo.Framework.Data.Interco;
using ElneNia.SoltaRo.Plugin.Common.Connections.SQL;
using ElneNia.SoltaRo.Plugin.Common.Connections.SQL.Model;
using ElneNia.SoltaRo.Plugin.Common.Connections.SQL.Response;
using ElneNia.SoltaRo.Plugin.Common.DLL;
using ElneNia.Toolkit.StructuralData;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core;

public partial class SoltaRoDataService : ISoltaRoDataService, IDisposable
{
    #region Currency Eliminations

    /// <summary>
    /// Returns one DTO per discrepant KVC key row, numbered 0..n-1 in sorted key order. It returns
    /// null, not an empty list, when the KVC query has no records or when no row exceeds its
    /// tolerance. It throws if the cube config is not eliminations metadata, if the rate dimension
    /// is blank, or if a session element names a dimension outside the cube.
    /// </summary>
    public async Task<List<IntercoBalanceReconciliationDto>> GetIntercoBalanceReconciliationData(string databaseName, string cubeName,
        string? intercoHierarchyTopMemberName, List<SessionElement> sessionElements)
    {
        // The cube's Config supplies the KVC library and cube. The eliminations subtype checked
        // next supplies the ELIMS library and cube, the rate dimension and the app server.
        var cube = await Database.GetCubeAsync(databaseName, cubeName);
        // The pattern match binds eliminationsConfig. Any other config type is rejected before a
        // connection is opened.
        if (!(cube.Config is CubeICElimsMetadata eliminationsConfig)) throw new SoltaRoCubeConfigSemanticsException(cube.Config);
        
        // One connection, built for the current session user and _user against the configured app
        // server, serves both index lookups and both queries below.
        var connection = new OLAPServerConnection(SessionHandler.GetCurrentUser(), _user, eliminationsConfig.AppServer);
        
        // Both indexes are resolved before any query, so a missing cube fails here rather than
        // partway through.
        var kvcIndex = await connection.GetIndexAsync(cube.Config.KVCLib, cube.Config.KVCCube);
        var elimIndex = await connection.GetIndexAsync(eliminationsConfig.ELIMSLib, eliminationsConfig.ELIMSCube);
        
        // The rate dimension is required because key rows are split and compared around its
        // position. A null or whitespace name throws before any data is fetched.
        var rateDim = eliminationsConfig.RateDimension;
        ArgumentException.ThrowIfNullOrWhiteSpace(rateDim);

        // allDims holds the model dimensions without the rate dimension. Its count sets the width
        // of the query column template, and it is the dimension list passed to both queries.
        var allDims = cube.Config.GetCubeModelSpecificDimensions(_metadata.DimensionMappings).Where(x => x != rateDim).ToList();
        
        // Validate that ALL dimensions in session elements are part of the cube
        var sessionDimensionNames = sessionElements
            .Select(x => Database.Metadata.GetDimensionClosestOriginalName(x.DimensionName))
            .ToList();
        
        // Session names are first mapped to their closest original names, so aliases match cube
        // names. Except yields distinct names, so each offending dimension appears once in the
        // message.
        var invalidDimensions = sessionDimensionNames.Except(allDims, DataUtils.SystemWideStringComparer);
        if (invalidDimensions.Any())
            throw new SoltaRoConfigurationException(
                $"Interco balance reconciliation session contains dimensions that are not part of cube '{cubeName}': {string.Join(", ", invalidDimensions)}",
                new NamedObject(nameof(SoltaRoCubeModel), cubeName));
        
        // This position is taken from the cube-area dimension list, which still contains the rate
        // dimension. It indexes key rows in the sort, the currency-pair lookup and the ELIM key.
        var rateDimIndex = cube.Config.GetCubeAreaDimensions(_metadata.DimensionMappings).IndexOf(x => DataUtils.SystemWideStringComparer.Equals(x, rateDim));
        
        // rhsDims excludes the versions and years dimensions. Only these dimensions get element
        // lists in rhsElements.
        var rhsDims = allDims
            .Where(x => !DataUtils.SystemWideStringComparer.Equals(x, VersionsDimensionName))
            .Where(x => !DataUtils.SystemWideStringComparer.Equals(x, YearsDimensionName))
            .ToList();

        // The restrictions are copied so that adding the account restriction never changes the
        // caller's sessionElements list.
        var includeAccountRestrictionsUpdated = new List<SessionElement>(sessionElements);
        // An account restriction is added only when no session element targets the accounts
        // dimension. A caller's own account selection always takes precedence.
        if (sessionElements.All(x => !DataUtils.SystemWideStringComparer.Equals(x.DimensionName, AccountsDimensionName)))
        {
            // The configured interco account is used first. If it is null or empty, the first
            // account returned by GetAccountsFromKVC for this cube config is used instead.
            var intercoAccount = eliminationsConfig.GetCubeInterco();
            if (DataUtils.SystemWideStringComparer.IsNullOrEmpty(intercoAccount))
                intercoAccount = GetAccountsFromKVC(cube.Config)[0];
            
            // Throws if neither source produced a non-blank account.
            ArgumentException.ThrowIfNullOrWhiteSpace(intercoAccount);
            includeAccountRestrictionsUpdated.Add(new SessionElement
            {
                DimensionName = AccountsDimensionName,
                Type = ElementSelectionActionType.Element,
                Elements = [intercoAccount],
            });
        }
        
        // The request has no rows or pages and a single column template with -1 repeated once per
        // dimension; for example, five dimensions give [-1,-1,-1,-1,-1]. GetValues materializes
        // the result through the same connection.
        var kvcData = (await connection.GetQueryResult(new QueryRequest()
        {
            index = kvcIndex,
            rows = [],
            columns = [Enumerable.Repeat(-1, allDims.Count).ToList()],
            pages = []
        }, allDims, includeAccountRestrictionsUpdated)).GetValues(connection);
        
        // When the KVC query is empty, the method stops early and the ELIM query is never sent.
        if (kvcData.Count == 0) return null;
        
        // Same template, dimension list and restrictions as the KVC query; only the index differs.
        var elimData = (await connection.GetQueryResult(new QueryRequest()
        {
            index = elimIndex,
            rows = [],
            columns = [Enumerable.Repeat(-1, allDims.Count).ToList()],
            pages = []
        }, allDims, includeAccountRestrictionsUpdated)).GetValues(connection);
        
        // The ELIMS cube's entity dimension names key positions that have no entry in rhsElements,
        // and it supplies the values of ELIM_ELM.
        var versionDimName = eliminationsConfig.GetCubeEntityDimension(eliminationsConfig.ELIMSCube);
        var versionElements = GetDimensionElements(eliminationsConfig.ELIMSLib, versionDimName!);
        // The rate elements give the currency-pair name and the rollup used for the calculated
        // value. The account elements give the names used to sort by account.
        var rateElements = GetDimensionElements(cube.Config.KVCLib, rateDim);
        var accountElements = GetDimensionElements(cube.Config.KVCLib, AccountsDimensionName);

        // rhsElements is keyed by dimension name and holds one element list per dimension in
        // rhsDims.
        var rhsElements = rhsDims
            .ToDictionary(x => x, x => GetDimensionElements(cube.Config.KVCLib, x));

        // REL_TOLERANCE scales a pair-specific tolerance. DEFAULT_TOLERANCE is an absolute
        // fallback used when a pair cannot be resolved.
        const double REL_TOLERANCE = 0.02;
        const double DEFAULT_TOLERANCE = 100;
    
        // A blank code gets 100. Otherwise the first three characters and the remainder are each
        // looked up in rateElements; for example, "EURUSD" splits into "EUR" and "USD". If both
        // are found, the result is 0.02 times the two entries at column rateDimIndex of those
        // UniqueKeys rows, so entries 3 and 5 give 0.3. If either lookup fails, the result is 100.
        // A non-blank code shorter than three characters makes AsSpan throw.
        double GetTolerance(string currencyCode)
        {
            if (DataUtils.SystemWideStringComparer.IsNullOrWhiteSpace(currencyCode)) return DEFAULT_TOLERANCE;
            
            ReadOnlySpan<char> leftPartSpan = currencyCode.AsSpan(0, 3);
            ReadOnlySpan<char> rightPartSpan = currencyCode.AsSpan(3);
            
            return (rateElements.IndexOfString(leftPartSpan), rateElements.IndexOfString(rightPartSpan)) is (not FlatList.NULL_IND and var uniqueLeft, not FlatList.NULL_IND and var uniqueRight)
                ? REL_TOLERANCE * kvcData.UniqueKeys[uniqueLeft][rateDimIndex] * kvcData.UniqueKeys[uniqueRight][rateDimIndex]
                : DEFAULT_TOLERANCE;
        }
        
        // These restrictions, limited to the session's dimension names, only decide which KVC key
        // positions appear in each DTO's member list; they do not filter rows.
        var validatedSessionElements = sessionElements.FilterElementsByDimension(sessionDimensionNames, _metadata.DimensionMappings);
        
        // When a top member is given, the account restriction is narrowed in place to the
        // hierarchy under that member.
        if (!String.IsNullOrEmpty(intercoHierarchyTopMemberName))
        {
            validatedSessionElements.FilterElementsInPlace(
                SessionElement.Create(AccountsDimensionName, Filter.Hierarchy(AccountsDimensionName, intercoHierarchyTopMemberName)));
        }

        // The account column position lets the comparer below order accounts by name rather than
        // by element index.
        var accountColIndex = kvcData.ColumnNames.IndexOfString(AccountsDimensionName);

        // Each key row is copied into a new list, so sorting reorders only these copies and leaves
        // kvcData.UniqueKeys untouched. Later lookups into kvcData still rely on its original
        // order.
        var kvcDeDup = kvcData.UniqueKeys.Select(x => x.Select(y => y).ToList()).ToList();

        // Walks both key rows in step and returns the first difference. The rate position is
        // skipped, account positions compare by element name, and all other positions compare by
        // element index. Rows that differ only in the rate element compare equal, and because
        // List.Sort is not stable, their relative order is not fixed.
        kvcDeDup.Sort((keysEnumerator, sldKeysEnumerator) => 
        {
            using var keysEnumeratorAdaptor = keysEnumerator.GetEnumerator();
            using var sldKeysEnumeratorAdaptor = sldKeysEnumerator.GetEnumerator();
            
            int i = 0;
            // Comparison stops at the end of the shorter row.
            while (keysEnumeratorAdaptor.MoveNext() && sldKeysEnumeratorAdaptor.MoveNext())
            {
                // Rows are grouped across currency pairs, so the rate element never decides their
                // order.
                if (i == rateDimIndex)
                {
                    i++;
                    continue;
                }
                // The post-increment tests the current position and advances i in one step, which
                // keeps i aligned with both enumerators.
                if (i++ != accountColIndex)
                {
                    if (keysEnumeratorAdaptor.Current != sldKeysEnumeratorAdaptor.Current)
                        return keysEnumeratorAdaptor.Current.CompareTo(sldKeysEnumeratorAdaptor.Current);
                }
                else
                {
                    // Numeric account names sort by value: "990" comes before "1200", which a
                    // string comparison would reverse. Both names must parse as uint.
                    if (uint.TryParse(accountElements.GetElementName(keysEnumeratorAdaptor.Current), out var left) &&
                        uint.TryParse(accountElements.GetElementName(sldKeysEnumeratorAdaptor.Current), out var right))
                    {
                        var numComp = left.CompareTo(right);
                        if (numComp != 0) return numComp;
                    }
                    else
                    {
                        // If either name is not a uint, both names are compared as strings using
                        // the system-wide comparison.
                        var strComp = accountElements.GetElementName(keysEnumeratorAdaptor.Current)
                            .AsSpan().CompareTo(accountElements.GetElementName(sldKeysEnumeratorAdaptor.Current), DataUtils.SystemWideStringComparison);
                        if (strComp != 0) return strComp;
                    }
                }
            }
            // All compared positions matched, so the rows are equal for sorting.
            return 0;
        });

        // Each key row is copied as a list, keeping one element index per dimension in column
        // order, which is the order KVC and ELIM enumerate below.
        var kvcKeysList = kvcDeDup.Select(x => x.ToList()).ToList();

        // Each sorted row keeps its index. KVCOriginal is the value at the row's own record;
        // KVCCalc is the SOLVE value at the record whose rate element is replaced by
        // FindTERMRollup's result, both read from column kvcData.Length - 1. Nulls count as 0 in
        // KVCDiff. A row is dropped when |KVCDiff| is below its tolerance, so 150 against 100 is
        // kept and 80 is dropped; it is also dropped when both values are null. The ELIM key is a
        // copy of the row with the rate position set to NULL_IND, and only its non-negative
        // positions enter ELIM_ELM.
        var calcData = kvcDeDup
            .Select((dims, ind) => new DataKeyPair(ind, dims))
            .Select(dims => new
            {
                KVCIndex = dims.Index,
                CurrencyPair = rateElements.GetElementName(dims.UniqueKeys[rateDimIndex]),
                KVCOriginal = dims.UniqueKeys.GetOrEmptyIfDefault(kvcData.GetDataAtRecord(kvcData.GetRecordFromKeys(dims.UniqueKeys), kvcData.Length - 1)),
                KVCCalc = dims.UniqueKeys.GetOrEmptyIfDefault(kvcData.GetDataAtRecord(kvcData.GetRecordFromKeys(kvcData.ReplaceUniqueKeys(
                    ReusableEnumerableCollection<DataKeyPair, int[]>.Instance.Item.SetValues(dims), 
                    SLD_Utils.ToSpan(rateElements.FindTERMRollup(dims.UniqueKeys[rateDimIndex])),
                    SLD_Utils.ToSpan(rateDimIndex)
                )), kvcData.Length - 1)).SOLVE
            })
            .Select(x => new
            {
                x.KVCIndex,
                x.CurrencyPair,
                x.KVCOriginal,
                x.KVCCalc,
                KVCDiff = (x.KVCOriginal ?? 0.0) - (x.KVCCalc ?? 0.0),
                Tolerance = GetTolerance(x.CurrencyPair)
            })
            .Select(x => 
                Math.Abs(x.KVCDiff) < x.Tolerance ? ((int KVCIndex, double? KVCOriginal, double? KVCCalc, double KVCDiff)?)null :
                !x.KVCOriginal.HasValue && !x.KVCCalc.HasValue ? null :
                (x.KVCIndex, x.KVCOriginal, x.KVCCalc, x.KVCDiff)
            )
            .Where(x => x.HasValue)
            .Select(x => (x!.Value.KVCIndex, x.Value.KVCOriginal!, x.Value.KVCCalc!, x.Value.KVCDiff))
            .Select(x => new
            {
                x.KVCIndex,
                KVC = kvcKeysList[x.KVCIndex],
                ELIM = kvcKeysList[x.KVCIndex].Select(y => y).SetValue(rateDimIndex, FlatList.NULL_IND),
                x.KVCOriginal,
                x.KVCCalc,
                x.KVCDiff
            })
            .Select(x => new
            {
                x.KVC,
                x.ELIM,
                ELIM_ELM = x.ELIM.Select((val, ind) => (Ind: ind, Value: val))
                    .Where(y => y.Value >= 0)
                    .Select(y => new { Name = rhsDims.TryGetValue(y.Ind, out var value) ? value : ELIM_VERSION, Index = y.Value })
                    .ToDictionary(y => y.Name, y => versionElements.GetElementName(y.Index)),
                x.KVCOriginal,
                x.KVCCalc,
                x.KVCDiff
            })
            .Select((x, ind) => new IntercoBalanceReconciliationDto(ind,
                x.KVC
                    .Select((element, ind) => (KVCIndex: ind, DimName: rhsDims.TryGetValue(ind, out var name) ? name : ELIM_VERSION, Element: element))
                    .Where(tuple => validatedSessionElements.AnyDimensionAnyElements(tuple.DimName, kvcData.LevelNames.GetOrdinalFromIndex(tuple.KVCIndex)))
                    .Select(tuple => new SoltaRoMemberDto(
                         tuple.DimName,
                         rhsElements.TryGetValue(tuple.KVCIndex, out var value)
                             ? value.GetElementName(tuple.Element)
                             : versionElements.GetElementName(tuple.Element)))
                    .ToList(),
                x.ELIM.Select(element => elimData.GetDataAtElementKey(element)[0])
                    .Select(val => val == FlatList<double>.NULL_VALUE ? (double?)null : val)
                    .ToList(),
                x.ELIM_ELM
                    .Select(kvp => new SoltaRoMemberDto(kvp.Key, kvp.Value))
                    .ToList(),
                x.KVCOriginal,
                x.KVCCalc,
                x.KVCDiff, 
                eliminationsConfig.GetCISCPair(cube.Config, cubeName)
            )
        ).ToList();
        
        // null again when every row was within tolerance, matching the empty-KVC case.
        if (calcData.Count == 0) return null;
        
        // The logged count equals the number of DTOs returned.
        _logger.LogInfo($"Discrepant Calc's: {calcData.Count}");
        return calcData;
    }

    /// <summary>
    /// Builds the same discrepant rows as GetIntercoBalanceReconciliationData, then groups them
    /// into a consolidation tree. partnerConsolidationHierarchyTopMemberName overrides the
    /// configured partner rollup. Empty inputs yield an empty list rather than null. Missing
    /// partner or elimination-mapping configuration throws SoltaRoCubeConfigSemanticsException.
    /// </summary>
    public async Task<List<IntercoConsolidationNodeDto>> GetIntercoBalanceReconciliationConsolidationTreeData(string databaseName, string cubeName,
    string? intercoHierarchyTopMemberName,string? partnerConsolidationHierarchyTopMemberName, List<SessionElement> sessionElements)
    {
        // Same cube and eliminations-config checks as the reconciliation method.
        var cube = await Database.GetCubeAsync(databaseName, cubeName);
        if (!(cube.Config is CubeICElimsMetadata eliminationsConfig)) throw new SoltaRoCubeConfigSemanticsException(cube.Config);
        
        // One connection serves both index lookups and both queries.
        var connection = new OLAPServerConnection(SessionHandler.GetCurrentUser(), _user, eliminationsConfig.AppServer);
        
        var kvcIndex = await connection.GetIndexAsync(cube.Config.KVCLib, cube.Config.KVCCube);
        var elimIndex = await connection.GetIndexAsync(eliminationsConfig.ELIMSLib, eliminationsConfig.ELIMSCube);
        
        // Only a null or empty rate dimension is rejected here; a whitespace-only name passes this
        // check.
        ArgumentException.ThrowIfNullOrEmpty(eliminationsConfig.RateDimension);

        // The count of allDims sets the query template width, and the list validates the session
        // dimensions.
        var allDims = cube.Config.GetCubeModelSpecificDimensions(_metadata.DimensionMappings).Where(x => x != eliminationsConfig.RateDimension).ToList();
        
        // Validate that ALL dimensions in session elements are part of the cube
        var sessionDimensionNames = sessionElements
            .Select(x => Database.Metadata.GetDimensionClosestOriginalName(x.DimensionName))
            .ToList();
        
        // Session names are mapped to original names first; each dimension not in the cube is
        // reported once.
        var invalidDimensions = sessionDimensionNames.Except(allDims, DataUtils.SystemWideStringComparer);
        if (invalidDimensions.Any())
            throw new SoltaRoConfigurationException(
                $"Interco balance reconciliation consolidation tree session contains dimensions that are not part of cube '{cubeName}': {string.Join(", ", invalidDimensions)}",
                new NamedObject(nameof(SoltaRoCubeModel), cubeName));
        
        // Position of the rate dimension within the cube-area dimensions, used to index every key
        // row.
        var rateDimIndex = cube.Config.GetCubeAreaDimensions(_metadata.DimensionMappings).IndexOf(x => DataUtils.SystemWideStringComparer.Equals(x, eliminationsConfig.RateDimension));
        // Versions and years are excluded, so only the remaining dimensions get element lists.
        var rhsDims = allDims.Where(x => !DataUtils.SystemWideStringComparer.Equals(x, VersionsDimensionName) && !DataUtils.SystemWideStringComparer.Equals(x, YearsDimensionName)).ToList();

        // The copy keeps the caller's list unchanged when the account restriction is appended.
        var includeAccountRestrictionsUpdated = new List<SessionElement>(sessionElements);
        // Adds the interco account, or the first KVC account as a fallback, only when the session
        // has no account restriction.
        if (sessionElements.All(x => !DataUtils.SystemWideStringComparer.Equals(x.DimensionName, AccountsDimensionName)))
        {
            var intercoAccount = eliminationsConfig.GetCubeInterco();
            if (DataUtils.SystemWideStringComparer.IsNullOrEmpty(intercoAccount))
                intercoAccount = GetAccountsFromKVC(cube.Config)[0];
            
            ArgumentException.ThrowIfNullOrWhiteSpace(intercoAccount);
            includeAccountRestrictionsUpdated.Add(new SessionElement
            {
                DimensionName = AccountsDimensionName,
                Type = ElementSelectionActionType.Element,
                Elements = [intercoAccount],
            });
        }
        
        // Single column template of -1 per dimension, restricted by the updated session elements.
        var kvcData = (await connection.GetQueryResult(new QueryRequest()
        {
            index = kvcIndex,
            rows = [],
            columns = [Enumerable.Repeat(-1, allDims.Count).ToList()],
            pages = []
        }, allDims, includeAccountRestrictionsUpdated)).GetValues(connection);
        
        // An empty KVC result ends the call with an empty list, and no ELIM query is made.
        if (kvcData.Count == 0) return [];
        
        // Same request shape as the KVC query, against the ELIMS index.
        var elimData = (await connection.GetQueryResult(new QueryRequest()
        {
            index = elimIndex,
            rows = [],
            columns = [Enumerable.Repeat(-1, allDims.Count).ToList()],
            pages = []
        }, allDims, includeAccountRestrictionsUpdated)).GetValues(connection);

        // Element lists for naming key positions, reading currency pairs and ordering accounts.
        var versionDimName = eliminationsConfig.GetCubeEntityDimension(eliminationsConfig.ELIMSCube);
        var versionElements = GetDimensionElements(eliminationsConfig.ELIMSLib, versionDimName!);
        var rateElements = GetDimensionElements(cube.Config.KVCLib, eliminationsConfig.RateDimension);
        var accountElements = GetDimensionElements(cube.Config.KVCLib, AccountsDimensionName);
        var rhsElements = rhsDims.ToDictionary(x => x, x => GetDimensionElements(cube.Config.KVCLib, x));

        const double REL_TOLERANCE = 0.02;
        const double DEFAULT_TOLERANCE = 100;
    
        // Same rule as in the reconciliation method: 100 for a blank or unresolved pair, otherwise
        // 0.02 times the two looked-up entries.
        double GetTolerance(string currencyCode)
        {
            if (DataUtils.SystemWideStringComparer.IsNullOrWhiteSpace(currencyCode)) return DEFAULT_TOLERANCE;
            
            ReadOnlySpan<char> leftPartSpan = currencyCode.AsSpan(0, 3);
            ReadOnlySpan<char> rightPartSpan = currencyCode.AsSpan(3);
            
            return (rateElements.IndexOfString(leftPartSpan), rateElements.IndexOfString(rightPartSpan)) is (not FlatList.NULL_IND and var uniqueLeft, not FlatList.NULL_IND and var uniqueRight)
                ? REL_TOLERANCE * kvcData.UniqueKeys[uniqueLeft][rateDimIndex] * kvcData.UniqueKeys[uniqueRight][rateDimIndex]
                : DEFAULT_TOLERANCE;
        }
        
        // Decides which key positions appear in each row's member list.
        var validatedSessionElements = sessionElements.FilterElementsByDimension(sessionDimensionNames, _metadata.DimensionMappings);
        
        // Optionally narrows the account restriction to the given interco hierarchy.
        if (!String.IsNullOrEmpty(intercoHierarchyTopMemberName))
        {
            validatedSessionElements.FilterElementsInPlace(
                SessionElement.Create(AccountsDimensionName, Filter.Hierarchy(AccountsDimensionName, intercoHierarchyTopMemberName)));
        }

        // The account position gets numeric-or-string ordering in the sort.
        var accountColIndex = kvcData.ColumnNames.IndexOfString(AccountsDimensionName);

        // Sorting works on copies so kvcData's own key order stays intact for record lookups.
        var kvcDeDup = kvcData.UniqueKeys.Select(x => x.Select(y => y).ToList()).ToList();

        // Same ordering as the reconciliation method: the rate element is ignored, accounts are
        // compared by name, and other positions by element index.
        kvcDeDup.Sort((keysEnumerator, sldKeysEnumerator) => 
        {
            using var keysEnumeratorAdaptor = keysEnumerator.GetEnumerator();
            using var sldKeysEnumeratorAdaptor = sldKeysEnumerator.GetEnumerator();
            
            int i = 0;
            while (keysEnumeratorAdaptor.MoveNext() && sldKeysEnumeratorAdaptor.MoveNext())
            {
                if (i == rateDimIndex)
                {
                    i++;
                    continue;
                }
                if (i++ != accountColIndex)
                {
                    if (keysEnumeratorAdaptor.Current != sldKeysEnumeratorAdaptor.Current)
                        return keysEnumeratorAdaptor.Current.CompareTo(sldKeysEnumeratorAdaptor.Current);
                }
                else
                {
                    if (uint.TryParse(accountElements.GetElementName(keysEnumeratorAdaptor.Current), out var left) &&
                        uint.TryParse(accountElements.GetElementName(sldKeysEnumeratorAdaptor.Current), out var right))
                    {
                        var numComp = left.CompareTo(right);
                        if (numComp != 0) return numComp;
                    }
                    else
                    {
                        var strComp = accountElements.GetElementName(keysEnumeratorAdaptor.Current)
                            .AsSpan().CompareTo(accountElements.GetElementName(sldKeysEnumeratorAdaptor.Current), DataUtils.SystemWideStringComparison);
                        if (strComp != 0) return strComp;
                    }
                }
            }
            return 0;
        });

        // kvcKeysList is indexed by the sorted position carried through the pipeline as KVCIndex.
        var kvcKeysList = kvcDeDup.Select(x => x.ToList()).ToList();

        // Produces the same discrepant DTO rows as the reconciliation method; they become the
        // input to the tree built below.
        var calcData = kvcDeDup
            .Select((dims, ind) => new DataKeyPair(ind, dims))
            .Select(dims => new
            {
                KVCIndex = dims.Index,
                CurrencyPair = rateElements.GetElementName(dims.UniqueKeys[rateDimIndex]),
                KVCOriginal = dims.UniqueKeys.GetOrEmptyIfDefault(kvcData.GetDataAtRecord(kvcData.GetRecordFromKeys(dims.UniqueKeys), kvcData.Length - 1)),
                KVCCalc = dims.UniqueKeys.GetOrEmptyIfDefault(kvcData.GetDataAtRecord(kvcData.GetRecordFromKeys(kvcData.ReplaceUniqueKeys(
                    ReusableEnumerableCollection<DataKeyPair, int[]>.Instance.Item.SetValues(dims), 
                    SLD_Utils.ToSpan(rateElements.FindTERMRollup(dims.UniqueKeys[rateDimIndex])),
                    SLD_Utils.ToSpan(rateDimIndex)
                )), kvcData.Length - 1)).SOLVE
            })
            .Select(x => new
            {
                x.KVCIndex,
                x.CurrencyPair,
                x.KVCOriginal,
                x.KVCCalc,
                KVCDiff = (x.KVCOriginal ?? 0.0) - (x.KVCCalc ?? 0.0),
                Tolerance = GetTolerance(x.CurrencyPair)
            })
            .Select(x => 
                Math.Abs(x.KVCDiff) < x.Tolerance ? ((int KVCIndex, double? KVCOriginal, double? KVCCalc, double KVCDiff)?)null :
                !x.KVCOriginal.HasValue && !x.KVCCalc.HasValue ? null :
                (x.KVCIndex, x.KVCOriginal, x.KVCCalc, x.KVCDiff)
            )
            .Where(x => x.HasValue)
            .Select(x => (x!.Value.KVCIndex, x.Value.KVCOriginal!, x.Value.KVCCalc!, x.Value.KVCDiff))
            .Select(x => new
            {
                x.KVCIndex,
                KVC = kvcKeysList[x.KVCIndex],
                ELIM = kvcKeysList[x.KVCIndex].Select(y => y).SetValue(rateDimIndex, FlatList.NULL_IND),
                x.KVCOriginal,
                x.KVCCalc,
                x.KVCDiff
            })
            .Select(x => new
            {
                x.KVC,
                x.ELIM,
                ELIM_ELM = x.ELIM.Select((val, ind) => (Ind: ind, Value: val))
                    .Where(y => y.Value >= 0)
                    .Select(y => new { Name = rhsDims.TryGetValue(y.Ind, out var value) ? value : ELIM_VERSION, Index = y.Value })
                    .ToDictionary(y => y.Name, y => versionElements.GetElementName(y.Index)),
                x.KVCOriginal,
                x.KVCCalc,
                x.KVCDiff
            })
            .Select((x, ind) => new IntercoBalanceReconciliationDto(ind,
                x.KVC
                    .Select((element, ind) => (KVCIndex: ind, DimName: rhsDims.TryGetValue(ind, out var name) ? name : ELIM_VERSION, Element: element))
                    .Where(tuple => validatedSessionElements.AnyDimensionAnyElements(tuple.DimName, kvcData.LevelNames.GetOrdinalFromIndex(tuple.KVCIndex)))
                    .Select(tuple => new SoltaRoMemberDto(
                         tuple.DimName,
                         rhsElements.TryGetValue(tuple.KVCIndex, out var value)
                             ? value.GetElementName(tuple.Element)
                             : versionElements.GetElementName(tuple.Element)))
                    .ToList(),
                x.ELIM.Select(element => elimData.GetDataAtElementKey(element)[0])
                    .Select(val => val == FlatList<double>.NULL_VALUE ? (double?)null : val)
                    .ToList(),
                x.ELIM_ELM
                    .Select(kvp => new SoltaRoMemberDto(kvp.Key, kvp.Value))
                    .ToList(),
                x.KVCOriginal,
                x.KVCCalc,
                x.KVCDiff,
                eliminationsConfig.GetCISCPair(cube.Config, cubeName)
            ))
            .ToList();
        
        // No discrepancies yields an empty tree, and the hierarchy configuration below is never
        // read.
        if (calcData.Count == 0) return [];

        // The tree's interco account starts as the name of the accounts member with the
        // operating-accounts GL consolidation code.
        var intercoAccountCode = _metadata.GetAccounts().GetDimensionMemberByCode(IntercoValues.OperatingAccountsGL.ConsolidationCode).Name;

        // A configured alternate GL code for this environment and cube replaces that account name.
        if (_techBuildSetup.GetAlternateIntercoGLCode(_environment, cubeName) is { } altGlCode)
        {
            intercoAccountCode = _metadata.GetAccounts().GetDimensionMemberByCode(altGlCode).Name;
        }

        // An explicit argument wins; otherwise the configured top-level rollup is used. Throws if
        // both are null.
        var partnerCompanyHierarchyTopMemberName = (partnerConsolidationHierarchyTopMemberName ??
                                                    _techBuildSetup.GetIntercompanyAccountingTopLevelRollupName(
                                                        _environment, cubeName))
                                                   ?? throw new SoltaRoCubeConfigSemanticsException(cube.Config);

        // Entities under that rollup form the partner-company list passed to the tree.
        var partnerCompaniesInHierarchy = _metadata.GetEntitiesForRollup(partnerCompanyHierarchyTopMemberName);

        // Level-1 members under the configured elimination-company mapping member, keyed by name.
        // A missing mapping member throws, and a repeated name makes ToDictionary throw.
        var eliminationCompanyMappings =
            _metadata.GetMembersAtHierarchyLevel(
                    _techBuildSetup.GetEliminationCompanyMappingMemberName(_environment, cubeName) 
                    ?? throw new SoltaRoCubeConfigSemanticsException(cube.Config), 1)
                .ToDictionary(x => x.Name);
        // The discrepant rows, the partner companies, the mapping members and the interco account
        // code together drive GenerateIntercoConsolidationTree. Both lists are filtered by name
        // first, the companies with _comparer.
        return calcData
            .GenerateIntercoConsolidationTree(
                partnerCompaniesInHierarchy.Where(company => partnerCompaniesInHierarchy.Any(partnerCompany => _comparer.Equals(partnerCompany.Name, company.Name))).ToList(),
                eliminationCompanyMappings.Values.Where(rollup => eliminationCompanyMappings.ContainsKey(rollup.Name)).ToList(), intercoAccountCode);
    }

    #endregion
}
