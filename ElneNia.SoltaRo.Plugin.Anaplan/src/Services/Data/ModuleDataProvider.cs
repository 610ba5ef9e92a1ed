/*
 * Wraps one Anaplan module, identified by workspace, model and module IDs, behind lookup, write
 * and read calls on an IAnaplanAPI client. LoadMetadata fills the shared Dimensions and LineItems
 * lists, and every name and member lookup then searches them. Before that, the lookups only return
 * fallbacks such as the numeric ID as text. Line items act as an extra dimension whose ID is the
 * module ID itself. PostData and LoadData each first bring the module out of a stale state with
 * RefreshModule, start an asynchronous request, and poll its status every 30 seconds for up to ten
 * minutes. LoadData then pages the results into a row-by-column grid and per-cell tuples.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Anaplan.Datasource.Calculation;
using CalcService = ElneNia.SoltaRo.Plugin.Anaplan.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Anaplan.Services.API;
using ElneNia.SoltaRo.Plugin.Anaplan.Services.API.Model;
using ElneNia.SoltaRo.Plugin.Anaplan.Services.API.Model.Enums;
using ElneNia.SoltaRo.Plugin.Anaplan.Services.Data.Model;
using ElneNia.Utils.Static.LinqExtensions.Net6;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using static ElneNia.SoltaRo.Plugin.Anaplan.Services.Data.IModuleDataProvider;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Services.Data
{
    public class ModuleDataProvider : IModuleDataProvider
    {
        private readonly IAnaplanAPI _api;
        private readonly ILogger _logger;

        public string WorkspaceId { get; }
        public string ModelId { get; }
        /// <summary>
        /// Also serves as the dimension ID of the line items, so lookups compare against it before
        /// searching Dimensions.
        /// </summary>
        public long ModuleId { get; }

        public bool IsLoaded { get; private set; }

        /// <summary>
        /// Filled by LoadMetadata with one entry per module dimension, in the order the API returns
        /// them; while it is empty, every lookup falls back or returns null.
        /// </summary>
        public List<ModuleDimension> Dimensions { get; private set; } = [];

        public List<LineItem> LineItems { get; private set; } = [];

        internal ModuleDataProvider(IAnaplanAPI api, string workspaceId, string modelId, long moduleId, ILogger logger)
        {
            _api = api;
            _logger = logger;

            WorkspaceId = workspaceId;
            ModelId = modelId;
            ModuleId = moduleId;
        }

        /// <summary>
        /// The module ID names the line-item pseudo-dimension; an ID not found among the loaded
        /// dimensions comes back as its own digits, so 42 gives "42".
        /// </summary>
        public string GetDimensionName(long dimid)
        {
            if (dimid == ModuleId)
                return "Line Items";

            return GetDimension(dimid)?.Dimension.Name ?? dimid.ToString();
        }

        /// <summary>
        /// Line items are matched by ID and show their Name, while dimension members show
        /// GetDisplay(); an unknown dimension or member yields the member ID as text.
        /// </summary>
        public string GetMemberName(long dimid, long memberid)
        {
            if (dimid == ModuleId)
                return LineItems.FirstOrDefault(x => x.ID == memberid)?.Name ?? memberid.ToString();
            else
                return GetDimension(dimid)?.Members.FirstOrDefault(x => x.ID == memberid)?.GetDisplay() ?? memberid.ToString();
        }

        public ModuleDimension GetDimension(long dimensionId)
        {

            return Dimensions.FirstOrDefault(x => x.Dimension.ID == dimensionId);
        }

        /// <summary>
        /// Keeps the order of memberIds and drops IDs the dimension doesn't hold, so for members
        /// {1, 2} a request for [2, 5, 1] gives [member 2, member 1]; a repeated ID appears twice.
        /// An unknown dimension gives an empty list.
        /// </summary>
        public List<DimensionMember> GetMembers(long dimensionId, List<long> memberIds)
        {
            var dimension = GetDimension(dimensionId);

            if (dimension == null)
                return [];

            return memberIds.Select(x => dimension.Members.FirstOrDefault(y => y.ID == x)).Where(x => x != null).ToList();
        }

        /// <summary>
        /// Dimensions are searched before line items, so an ID found in both is reported under its
        /// dimension; an ID found in neither gives null.
        /// </summary>
        public MemberSelection GetDimensionAndMember(long memberId)
        {
            var dim = Dimensions.FirstOrDefault(x => x.Members.Any(y => y.ID == memberId));
            var li = LineItems.FirstOrDefault(x => x.ID == memberId);

            if (dim != null)
            {
                var item = dim.Members.FirstOrDefault(x => x.ID == memberId);

                if (item == null)
                    return null;

                return new MemberSelection
                {
                    DimensionId = dim.Dimension.ID,
                    DimensionName = dim.Dimension.Name,
                    MemberId = item.ID,
                    MemberName = item.Name
                };
            }
            else if (li != null)
            {
                return new MemberSelection
                {
                    DimensionId = ModuleId,
                    DimensionName = "Line Items",
                    MemberId = li.ID,
                    MemberName = li.Name
                };
            }

            return null;
        }

        /// <summary>
        /// Runs RefreshModule, posts the mutation, then polls its status until a success code
        /// breaks the loop, CheckThrowStatusError throws on a failure code, or the timeout throws.
        /// Nothing is returned; success is the absence of an exception.
        /// </summary>
        public void PostData(PostMutationRequest request)
        {
            // 600000 ms, ten minutes; elapsed time is checked before each status call, so with
            // 30-second waits the timeout fires after roughly twenty polls.
            var queryTimeoutMilliseconds = 60 * 1000 * 10;
            var queryCheckInterval = 30000;

            // If the refresh throws, the mutation is never posted.
            RefreshModule();

            var postResult = _api.PostMutation(WorkspaceId, ModelId, ModuleId.ToString(), request);

            var timer = new Stopwatch();
            timer.Start();

            // A default token is never cancelled, so the loop condition stays true and WaitOne
            // blocks for the full check interval between polls.
            var cancellationToken = new CancellationToken();
            while (!cancellationToken.IsCancellationRequested)
            {
                if (timer.ElapsedMilliseconds > queryTimeoutMilliseconds)
                    throw new Exception($"Query Timeout Workspace '{WorkspaceId}' Model '{ModelId}' Module '{ModuleId}'");

                var status = _api.GetPostMutationStatus(WorkspaceId, ModelId, ModuleId.ToString(), postResult.QueryId);

                if (status.StatusCode == QueryCode.QueryInProgress)
                {
                    cancellationToken.WaitHandle.WaitOne(queryCheckInterval);
                    continue;
                }
                else if (status.StatusCode is QueryCode.QuerySucceeded or QueryCode.QuerySucceededAfterRetries or QueryCode.QuerySucceededButRequestQueueNotEmpty or QueryCode.QuerySuccededWithIgnoredUserFilters)
                {
                    break;
                }
                else
                {
                    // Codes that are neither in progress nor success reach this call; codes it
                    // does not throw for, such as awaiting resources or stale, leave the loop to
                    // poll again.
                    CheckThrowStatusError(status.StatusCode);
                }
            }
            timer.Stop();

            return;
        }

        /// <summary>
        /// The module ID comes first, standing for line items, followed by the loaded dimension
        /// IDs; with module 100 and dimensions 7 and 9 the result is [100, 7, 9].
        /// </summary>
        public List<long> GetDimensionListIncludingLineItems()
        {
            var dimids = Dimensions.Select(x => x.Dimension.ID).ToList();
            dimids.Insert(0, ModuleId);

            return dimids;
        }

        /// <summary>
        /// Must run before the lookups return real names. IsLoaded turns true only after every
        /// dimension and the line items were fetched; an API exception leaves it false.
        /// </summary>
        public void LoadMetadata()
        {
            RefreshModule();

            // The same size and an offset of 0 are passed for every member request and for the
            // line-item request.
            var dimensionMemberPageSize = 0;

            // Get Dims
            foreach (var dim in _api.GetModuleDimensions(WorkspaceId, ModelId, ModuleId.ToString()))
            {
                // One member request per dimension, in the order the dimension list arrives.
                var dimmembers = _api.GetDimensionMembers(WorkspaceId, ModelId, ModuleId.ToString(), dim.ID.ToString(), dimensionMemberPageSize, 0);

                Dimensions.Add(new ModuleDimension()
                {
                    Dimension = dim,
                    Members = dimmembers.Members.ToList()
                });
            }

            // Get Line Items
            var lineitems = _api.GetModuleLineItems(WorkspaceId, ModelId, ModuleId.ToString(), dimensionMemberPageSize, 0);

            LineItems = lineitems.LineItems.ToList();

            IsLoaded = true;
        }

        /// <summary>
        /// Asks for a refresh; if it does not complete at once, each reported stale module or
        /// dimension is fetched once, and a second refresh must then complete or an exception is
        /// thrown. There is only this one retry.
        /// </summary>
        public void RefreshModule()
        {
            // Try to refresh the module into the non stale state, if its already non stale nothing should happen
            var refreshResult = _api.RefreshModule(WorkspaceId, ModelId, ModuleId.ToString());
            // A completed first refresh ends the method with no further calls.
            if (refreshResult.StatusCode == AsyncTaskStatus.Complete)
                return;

            // Resolve any stale objects
            if (refreshResult.StaleObjects != null)
            {
                foreach (var staleObj in refreshResult.StaleObjects)
                {
                    if (staleObj.ResourceType == ResourceType.Module)
                    {
                        // The returned object is discarded; the call is made once per stale
                        // module. Stale objects of other resource types are passed over.
                        _api.GetModule(WorkspaceId, ModelId, staleObj.ID.ToString());
                    }
                    if (staleObj.ResourceType == ResourceType.Dimension)
                    {
                        _api.GetModuleDimension(WorkspaceId, ModelId, ModuleId.ToString(), staleObj.ID.ToString());
                    }
                }
            }

            // attempt module refresh again after resolving stale objects
            var postRefreshResult = _api.RefreshModule(WorkspaceId, ModelId, ModuleId.ToString());
            if (postRefreshResult.StatusCode != AsyncTaskStatus.Complete)
                throw new Exception($"Failed to get the module out of a stale state. StateEnum after refresh attempt: {postRefreshResult.StatusCode}");
        }

        /// <summary>
        /// Builds a query from the three axes, runs it after RefreshModule, polls until success,
        /// reads all result pages, and returns both a rows-by-columns grid and one tuple per cell.
        /// If the caller's token is cancelled, polling stops and the method goes on to read data
        /// for the query without having seen a success code.
        /// </summary>
        public AnaplanDataResult LoadData(AxisQuery rowsAxisOriginal, AxisQuery colsAxisOriginal, AxisQuery pagesAxisOriginal, CancellationToken cancellationToken)
        {
            var queryTimeoutMilliseconds = 60 * 1000 * 10;
            var queryCheckInterval = 30000;

            // Cloned so that moving page dimensions below never alters the caller's AxisQuery
            // lists.
            var rowsAxis = rowsAxisOriginal.Clone();
            var colsAxis = colsAxisOriginal.Clone();
            var pagesAxis = pagesAxisOriginal.Clone();

            // An empty rows axis takes the last page dimension with its members, and then an empty
            // columns axis takes the next last one. With rows and columns empty and pages [A, B],
            // the result is rows [B], columns [A] and pages [].
            if (!rowsAxis.Dimensions.Any() && pagesAxis.Dimensions.Any())
            {
                var pageRowDim = pagesAxis.Dimensions.Last();
                var pageRowMembers = pagesAxis.Members.Last();

                pagesAxis.Dimensions.RemoveAt(pagesAxis.Dimensions.Count - 1);
                pagesAxis.Members.RemoveAt(pagesAxis.Members.Count - 1);

                rowsAxis.Dimensions.Add(pageRowDim);
                rowsAxis.Members.Add(pageRowMembers);
            }

            if (!colsAxis.Dimensions.Any() && pagesAxis.Dimensions.Any())
            {
                var pageRowDim = pagesAxis.Dimensions.Last();
                var pageRowMembers = pagesAxis.Members.Last();

                pagesAxis.Dimensions.RemoveAt(pagesAxis.Dimensions.Count - 1);
                pagesAxis.Members.RemoveAt(pagesAxis.Members.Count - 1);

                colsAxis.Dimensions.Add(pageRowDim);
                colsAxis.Members.Add(pageRowMembers);
            }

            // Axes are sent in page, row, column order.
            ModuleQueryRequest request = new ModuleQueryRequest
            {
                Axes = new List<ModuleQueryAxis>
                {
                    pagesAxis.ToModuleQueryAxis(),
                    rowsAxis.ToModuleQueryAxis(),
                    colsAxis.ToModuleQueryAxis()
                }
            };

            // The refresh comes after the request is built but before it is run; if it throws, no
            // query is started.
            RefreshModule();

            var query = _api.RunModuleQuery(WorkspaceId, ModelId, ModuleId.ToString(), request);

            var queryTimer = new Stopwatch();
            queryTimer.Start();

            // Same polling as PostData: ten-minute limit, 30-second waits, success codes break,
            // and failure codes throw in CheckThrowStatusError.
            while (!cancellationToken.IsCancellationRequested)
            {
                if (queryTimer.ElapsedMilliseconds > queryTimeoutMilliseconds)
                    throw new Exception($"Query Timeout Workspace '{WorkspaceId}' Model '{ModelId}' Module '{ModuleId}'");

                var status = _api.GetModuleQueryStatus(WorkspaceId, ModelId, ModuleId.ToString(), query.QueryId);

                if (status.StatusCode == QueryCode.QueryInProgress)
                {
                    cancellationToken.WaitHandle.WaitOne(queryCheckInterval);
                    continue;
                }
                else if (status.StatusCode is QueryCode.QuerySucceeded or QueryCode.QuerySucceededAfterRetries or QueryCode.QuerySucceededButRequestQueueNotEmpty or QueryCode.QuerySuccededWithIgnoredUserFilters)
                {
                    break;
                }

                CheckThrowStatusError(status.StatusCode);
            }
            queryTimer.Stop();

            // Pages of up to 25000 items are read from offset 0 on, as long as a page comes back
            // full.
            var dataResultCount = 25000;
            var dataResultOffset = 0;

            var result = _api.GetModuleQueryData(WorkspaceId, ModelId, ModuleId.ToString(), query.QueryId, dataResultCount, dataResultOffset);
            var page = result.Items;
            // A short page ends the loop. With 60000 items the reads return 25000, 25000 and
            // 10000; with exactly 50000, a third read returns nothing and stops it. Later pages
            // are appended to the first result's Items.
            while (page.Count == dataResultCount)
            {
                dataResultOffset += dataResultCount;
                page = _api.GetModuleQueryData(WorkspaceId, ModelId, ModuleId.ToString(), query.QueryId, dataResultCount, dataResultOffset).Items;
                result.Items.AddRange(page);
            }

            // Each count is at least 1, so an axis without members still gives the grid one row or
            // column.
            var rowsCount = Math.Max(rowsAxis.Members.MultiplyCount(), 1);
            var colsCount = Math.Max(colsAxis.Members.MultiplyCount(), 1);

            var dataCount = rowsCount * colsCount;
            var dataValues = new object[rowsCount, colsCount];

            var tupleData = new List<CalcService.AnaplanTuple>();

            // Every item's Index must fit inside rows times columns, or the data is rejected
            // before any cell is written.
            var maxIndex = result.Items.Max(x => x.Index);

            if (maxIndex > dataCount - 1)
                throw new Exception($"Invalid cell count. Expected: {dataCount}, Largest Index is {maxIndex}");

            foreach (var item in result.Items)
            {
                // Indexes run row by row: with 3 columns, index 7 lands at row 2, column 1. Cells
                // that no item names stay null.
                var rowIndex = item.Index / colsCount;
                var colIndex = item.Index % colsCount;

                dataValues[rowIndex, colIndex] = item.Value;
            }

            var rowDim = dataValues.GetLength(0);
            var colDim = dataValues.GetLength(1);
            // Each element is one combination of member IDs, one per axis dimension, taken from
            // the Cartesian product.
            var rowAxisList = rowsAxis.Members.Cartesian().Select(x => x.ToList()).ToList();
            var colAxisList = colsAxis.Members.Cartesian().Select(x => x.ToList()).ToList();

            // The grid must have one row per row combination and one column per column
            // combination.
            if (rowDim != rowAxisList.Count || colDim != colAxisList.Count)
                throw new Exception("Data size doesn't match query");

            // Only the first member of each page dimension is used, so the page axis fixes one
            // member per dimension in every tuple.
            var pageValues = pagesAxis.Members.Select(x => x.First()).ToList();

            for (var row = 0; row < rowAxisList.Count; row++)
            {
                var rowMembers = rowAxisList[row];

                for (var col = 0; col < colAxisList.Count; col++)
                {
                    var colMembers = colAxisList[col];

                    // This list holds dimension ids in page, row, column order, and the next list
                    // holds the matching member ids in the same order, so the two line up position
                    // by position.
                    var allDimensions = pagesAxis.Dimensions.Concat(rowsAxis.Dimensions.Concat(colsAxis.Dimensions)).ToList();
                    var allMembers = pageValues.Concat(rowMembers.Concat(colMembers)).ToList();

                    // Tuples are added row by row, so their order matches the grid's Index order.
                    tupleData.Add(new CalcService.AnaplanTuple(allDimensions, allMembers, dataValues[row, col]));
                }
            }

            return new AnaplanDataResult
            {
                RowsAxis = rowsAxis,
                ColsAxis = colsAxis,
                PagesAxis = pagesAxis,
                Data = dataValues,
                TupleData = tupleData
            };
        }

        /// <summary>
        /// Returns on waiting, stale and success variants, so the caller keeps polling or breaks on
        /// its own. Throws with the workspace, model, module and code for each listed failure, and
        /// any code not listed also returns without throwing.
        /// </summary>
        private void CheckThrowStatusError(QueryCode code)
        {
            switch (code)
            {
                case QueryCode.QueryAwaitingResources:
                case QueryCode.QueryStale:
                case QueryCode.QuerySucceededAfterRetries:
                case QueryCode.QuerySucceededButRequestQueueNotEmpty:
                case QueryCode.QuerySuccededWithIgnoredUserFilters:
                    break;

                case QueryCode.QueryCancelled:
                case QueryCode.QueryFailed:
                case QueryCode.QueryMalformed:
                case QueryCode.QueryNotSupportedInPaging:
                case QueryCode.QueryTimeout:
                case QueryCode.QueryTooBig:
                case QueryCode.WorkspaceClosedOrNotExists:
                case QueryCode.ModelInBadStateOrNotExists:
                case QueryCode.ResourceNotFound:
                case QueryCode.ResourceInBadState:
                    throw new Exception($"Query Failure Workspace '{WorkspaceId}' Model '{ModelId}' Module '{ModuleId}' ErrorCode '{code}'");
                default:
                    return;
            }
        }
    }

    namespace Model
    {
        /// <summary>
        /// Dimensions and Members line up by position: Members[i] holds the member IDs for
        /// Dimensions[i], which is why LoadData moves the last entry of both lists together.
        /// </summary>
        public class AxisQuery
        {
            public List<long> Dimensions { get; }
            public List<List<long>> Members { get; }

            public AxisQuery(List<long> dimensions, List<List<long>> members)
            {
                Dimensions = dimensions;
                Members = members;
            }

            /// <summary>
            /// IDs become strings for the API request, and each inner member list becomes one entry
            /// of MemberTuples.
            /// </summary>
            public ModuleQueryAxis ToModuleQueryAxis()
            {
                return new ModuleQueryAxis
                {
                    Dimensions = Dimensions.Select(x => x.ToString()).ToList(),
                    MemberTuples = Members.Select(x => x.ToList().Select(y => y.ToString()).ToList()).ToList()
                };
            }

            /// <summary>
            /// Copies the outer list and each inner list, so adding or removing entries on the
            /// clone leaves the original unchanged.
            /// </summary>
            public AxisQuery Clone()
            {
                return new AxisQuery(Dimensions.ToList(), Members.Select(x => x.ToList()).ToList());
            }
        }

        public class FilterQueryItem
        {
            public long Dimension { get; set; }
            public long Member { get; set; }
        }

        /// <summary>
        /// Pairs a dimension's metadata from the API with its member list as loaded by
        /// LoadMetadata.
        /// </summary>
        public class ModuleDimension
        {
            public Dimension Dimension { get; set; }
            public List<DimensionMember> Members { get; set; }

            public override string ToString()
            {
                return Dimension.Name;
            }

            /// <summary>
            /// Returns null when no member has the ID.
            /// </summary>
            public DimensionMember GetMember(long memberId)
            {
                return Members.FirstOrDefault(x => x.ID == memberId);
            }
        }
    }
}
