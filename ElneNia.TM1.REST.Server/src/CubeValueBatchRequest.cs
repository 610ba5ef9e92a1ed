using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using ElneNia.Toolkit.Utils;
using ElneNia.TM1.REST.Server.RESTUtils;

namespace ElneNia.TM1.REST.Server
{
	/// <summary>
	/// Encapsulates a batch value request against a cube.
	/// </summary>
	internal class CubeValueBatchRequest {
		private string _measuresDimensionName;
		private List<string> _knownStringElements;
		private DataTable _sourceValueRequests;
		private Dictionary<string, List<string>> _uniqueElementsByDimension;
		private List<string> _filterDimensions;
		private List<string> _axis0Dimensions;
		private List<string> _axis0TupleStatements;
		private string _whereClauseStatement;
		private List<string> _mdxQueries;
		/// <summary>
		/// Keys are internal calculation IDs compared without regard to case or spaces. The
		/// dictionary is replaced during initialization through the ref parameter.
		/// </summary>
		private Dictionary<string, UserDefinedCalc> _udcAggregateMappings = new Dictionary<string, UserDefinedCalc>(0, new CaseAndSpaceInsensitiveComparer());
		private List<CubeValueResult> _cachedResults;

		/// <summary>
		/// Initializes a new instance of the CubeValueBatchRequest class.
		/// </summary>
		/// <param name="cubeName">The target cube name.</param>
		/// <param name="measuresDimensionName">The measures dimension name, for evaluating user-defined aggregate calculations.</param>
		/// <param name="cubeDimensionNames">A list of all dimension names (in proper order as indicated in the cube).</param>
		/// <param name="knownStringElements">A list of known string elements in the measures dimension.</param>
		/// <param name="listOfRequests">A list of value requests. In each request, the element keys must be listed in proper order as indicated by the order of dimension names in the dimension name list parameter.</param>
		internal CubeValueBatchRequest(string cubeName,
			List<string> cubeDimensionNames,
			string measuresDimensionName,
			List<string> knownStringElements,
			List<List<string>> listOfRequests) {
			_measuresDimensionName = measuresDimensionName;
			// Only this constructor rejects an empty list here; the other one relies on
			// PopulateDataTableFromCubeRequests to reject it.
			if (listOfRequests == null || listOfRequests.Count == 0) {
				throw new CubeValueBatchRequestInvalidException("A list of cube value requests is required.");
			}
			var listOfCellTupleItems = new List<List<ICellTupleItem>>(listOfRequests.Count);
			foreach (var requestTuple in listOfRequests) {
				// Every plain element name is wrapped as a member item, so this path never
				// produces user-defined calculations.
				listOfCellTupleItems.Add(
					requestTuple.Select(v => (ICellTupleItem)new CellMemberTupleItem(v)).ToList()
				);
			}
			InitializeBatchRequest(cubeName, cubeDimensionNames, knownStringElements, listOfCellTupleItems);
		}

		/// <summary>
		/// Initializes a new instance of the CubeValueBatchRequest class.
		/// </summary>
		/// <param name="cubeName">The target cube name.</param>
		/// <param name="measuresDimensionName">The measures dimension name, for evaluating user-defined aggregate calculations.</param>
		/// <param name="cubeDimensionNames">A list of all dimension names (in proper order as indicated in the cube).</param>
		/// <param name="knownStringElements">A list of known string elements in the measures dimension.</param>
		/// <param name="listOfCellTupleItems">A list of cell tuple arrays to use as the base request set.</param>
		internal CubeValueBatchRequest(string cubeName,
	List<string> cubeDimensionNames,
	string measuresDimensionName,
	List<string> knownStringElements,
	List<List<ICellTupleItem>> listOfCellTupleItems) {
			_measuresDimensionName = measuresDimensionName;
			InitializeBatchRequest(cubeName, cubeDimensionNames, knownStringElements, listOfCellTupleItems);
		}
		/// <summary>
		/// Common constructor logic.
		/// </summary>
		/// <param name="cubeName"></param>
		/// <param name="knownStringElements"></param>
		/// <param name="listOfCellTupleItems"></param>
		private void InitializeBatchRequest(string cubeName,
											List<string> cubeDimensionNames,
											List<string> knownStringElements,
											List<List<ICellTupleItem>> listOfCellTupleItems) {
			if (string.IsNullOrWhiteSpace(cubeName)) {
				throw new CubeValueBatchRequestInvalidException("A cube name must be specified to create a new cube value batch.", new ArgumentNullException("cubeName", "Cube name cannot be null."));
			}
			// A missing string-element list is rejected up front, because results later look
			// element names up in it.
			_knownStringElements = knownStringElements ?? throw new CubeValueBatchRequestInvalidException("A list of known string elements is needed to create a new cube value batch.", new ArgumentNullException("cubeName", "Known string elements list cannot be null."));
			CubeName = cubeName;
			try {
				// Any validation failure while building the table is wrapped, so callers only have
				// to handle CubeValueBatchRequestInvalidException.
				_sourceValueRequests = CubeValueBatchTools.PopulateDataTableFromCubeRequests(cubeDimensionNames, listOfCellTupleItems, ref _udcAggregateMappings);
			} catch (Exception ex) {
				throw new CubeValueBatchRequestInvalidException("One or more parameters needed to create a new cube value batch are invalid.", ex);
			}
		}

		#region Attributes

		/// <summary>
		/// Gets the designated cube name.
		/// </summary>
		public string CubeName { get; private set; }

		/// <summary>
		/// Specifies that the 0.00 and "" values will be returned for unpopulated non-string and string cell values.
		/// </summary>
		public bool CoalesceEmpty { get; set; }

		/// <summary>
		/// Get or set a hard maximum for the number of value requests in an MDX query. 
		/// </summary>
		public int ValueFetchSize {get;set;}

		/// <summary>
		/// Gets or sets whether the query should suppress empty cells.
		/// </summary>
		public bool SuppressEmptyCells {get;set;}
		/// <summary>
		/// An action to call to get the count of cells processed in each round-trip to build a cell at once cache.
		/// </summary>
		public Action<int> ProcessedDelegate {get;set;}
		#endregion
		/// <summary>
		/// Gets the MDX query for fetching the values from the cube. Maintains a cache of the value.
		/// </summary>
		public List<string> MdxQueries {
			get {
				
				// The queries are built once and cached. Changing ValueFetchSize or
				// SuppressEmptyCells afterwards has no effect on them.
				if (_mdxQueries == null) {
					GetMdxQueryDependencies();

					_mdxQueries = new List<string>();
					var tupleCount = _axis0TupleStatements.Count;
					// A size of zero or less, or one larger than the tuple count, puts every tuple
					// in one query. For example, 2500 tuples with size 1000 give queries of 1000,
					// 1000 and 500 tuples.
					var collectionSize = ((ValueFetchSize <= 0) || (ValueFetchSize > _axis0TupleStatements.Count)) ? _axis0TupleStatements.Count : ValueFetchSize;
					var rowsAdded = 0;

					
					var comparer = new CaseAndSpaceInsensitiveComparer();

					var udcs = _udcAggregateMappings.Values.ToList();
					var udcMembers = new List<string>(udcs.Count);
					foreach( var udc in udcs) {
						bool isMeasuresDimension = !string.IsNullOrWhiteSpace(_measuresDimensionName) && comparer.Equals(udc.DimensionName, _measuresDimensionName);
						var defn = udc.Expression;
						// For aggregates on the measures dimension, "aggregate(" is rewritten to
						// "sum(" by dropping its 10 characters. The match is case-sensitive.
						if (isMeasuresDimension && udc.Expression.StartsWith("aggregate(")) {
							defn = "sum("+ defn.Substring(10);
						}
						udcMembers.Add($"member {udc.InternalMun} as ({defn})");
					}
					StringBuilder bld = new StringBuilder();
					for (int i = 0; i < tupleCount; ++i) {
						// Each chunk starts a fresh builder that repeats the same WITH members, so
						// every query stands on its own.
						if (rowsAdded == 0) {
							bld = new StringBuilder(
								(udcMembers.Count > 0) ? "with " : ""
							);
							bld = bld.Append(
								string.Join(" ", udcMembers)
							);
							// tm1ignore_badtuples keeps invalid element tuples from failing the
							// whole query.
							bld.Append(SuppressEmptyCells ? " select tm1ignore_badtuples non empty {" : " select tm1ignore_badtuples {");
						}
						bld.Append(_axis0TupleStatements[i]);
						++rowsAdded;
						// The last chunk is closed even when it is short, so no tuple is dropped.
						if ((rowsAdded == collectionSize) || i == (tupleCount - 1)) {
							bld.Append("} on 0 from [")
								.Append(RESTTools.EncodeBracketedObjectNameForMdx(CubeName))
								.Append("]")
								.Append(_whereClauseStatement);

							_mdxQueries.Add(bld.ToString());
							rowsAdded = 0;
						} else {
							bld.Append(",");
						}
					}
					
				}
				return _mdxQueries;
			}
		}

		/// <summary>
		/// Gets the list of cube value results from the current request.
		/// </summary>
		/// <returns></returns>
		public List<CubeValueResult> GetCubeValueResults(RESTConnection connection, Version version, CellRequestOptions options) {
			// Results are cached on the first call; later calls return them even if another
			// connection or options are passed.
			if (_cachedResults == null) {
				var results = new List<CubeValueResult>(_sourceValueRequests.Rows.Count);
				using (var cellsets = new Cellsets(connection, version)) {
					foreach (var mdxQuery in this.MdxQueries) {
						var cellset = cellsets.AddCellset(mdxQuery, false, options);
						var cells = cellset.Cells;

					try {
						// The callback receives the cell count of each query as it is processed,
						// not a running total.
						ProcessedDelegate?.Invoke(cells.Count);

						foreach (var cell in cells) {
							var theCell = CubeValueBatchTools.GetMembersWithOriginalSubsetMappings(cell.Members, _udcAggregateMappings);
							var cvr = new CubeValueResult() {
								MemberKeys = theCell.Select(m => m.UniqueName).ToList(),
								Members = theCell,
								IsError = cell.IsError,
								Value = cell.Value,
								IsConsolidated = cell.IsConsolidated,
								IsRuleDerived = cell.IsRuleDerived,
								Updateable = cell.Updateable                                
							};
							//Check for errors since a cell may return a numeric result for collections of strings.
							if (!cell.IsError && (cell.Value is string)) {
								//Flag as an error if none of the members is a string element.
								if (cell.Members.All(m => m.Element?.Type != ElementType.String)) {
									cvr.IsError = true;
								}
							}
							//If no error, check null value and convert to empty string, 0.0, or null as requested.
							if (!cvr.IsError && (cell.Value == null)) {
								// The last member is taken to be the measure, and it picks the
								// empty value type. With CoalesceEmpty set, a string measure gives
								// "" and others give 0.0.
								if (_knownStringElements.Contains(cell.Members[cell.Members.Count - 1].Name)) {
									cvr.Value = CoalesceEmpty ? "" : null;
								} else {
									cvr.Value = CoalesceEmpty ? 0.0d : null;
								}
							}

							results.Add(cvr);
						}
					} finally {
						// Each server-side cellset is destroyed even when processing throws.
						cellset.Destroy();
					}
					}
				}
				_cachedResults = results;
			}
			return _cachedResults;
		}

		/// <summary>
		/// Wrapper method that calls all the dependent methods in the right sequence to generate the MDX query.
		/// </summary>
		private void GetMdxQueryDependencies() {
			//This must be executed in a particular sequence as each step alters some data.
			GetUniqueElementLists();
			// The filter/axis split reads the unique-element lists, and the tuple and where
			// builders read that split, so this order matters.
			GetFilterAndAxis0Dimensions();
			GetAxis0Tuples();
			GetWhereClauseTuple();
		}

		/// <summary>
		/// Gets the lists of unique elements in each request dimension. 
		/// </summary>
		private void GetUniqueElementLists() {
			if (_uniqueElementsByDimension == null) {
				_uniqueElementsByDimension = new Dictionary<string, List<string>>(_sourceValueRequests.Columns.Count);
				for (int i = 0; i < _sourceValueRequests.Columns.Count; ++i) {
					_uniqueElementsByDimension.Add(_sourceValueRequests.Columns[i].ColumnName, CubeValueBatchTools.GetUniqueKeysFromDataTableColumn(_sourceValueRequests, _sourceValueRequests.Columns[i]));
				}
			}
		}
		/// <summary>
		/// Gets the list of dimensions that serve as filters, and the new list of dimension names in the request.
		/// </summary>
		private void GetFilterAndAxis0Dimensions() {
			//If either one is null, regenerate both.
			if ((_filterDimensions == null) || (_axis0Dimensions == null)) {
				_filterDimensions = new List<string>(_sourceValueRequests.Columns.Count);
				_axis0Dimensions = new List<string>(_sourceValueRequests.Columns.Count);

				foreach (var dimension in _uniqueElementsByDimension) {
					// A dimension with one value across all requests becomes a slicer; otherwise
					// it goes on axis 0.
					if (dimension.Value.Count == 1) {
						_filterDimensions.Add(dimension.Key);
					} else {
						_axis0Dimensions.Add(dimension.Key);
					}
				}
				//Since the MDX query specification calls for at least one non-slicer dimension, move the slicer dimensions to the axis 0 dimension list if necessary.
				if (_axis0Dimensions.Count == 0) {
					// When every dimension has a single value, all of them go to axis 0 and the
					// where clause stays empty.
					_axis0Dimensions.AddRange(_filterDimensions.ToList());
					_filterDimensions = new List<string>(0);
				}
			}
		}
		/// <summary>
		/// Returns the tuples that will be on axis 0.
		/// </summary>
		private void GetAxis0Tuples() {
			if (_axis0TupleStatements == null) {
				_axis0TupleStatements = new List<string>(_sourceValueRequests.Rows.Count);
				var dimensionDimensionsBracketedName = new Dictionary<string, string>(_axis0Dimensions.Count);
				foreach (var dimensionName in _axis0Dimensions) {
					dimensionDimensionsBracketedName.Add(dimensionName, dimensionName.EncodeBracketedObjectNameForMdx());
				}

				foreach (DataRow row in _sourceValueRequests.Rows) {
					StringBuilder sb = new StringBuilder("(");
					foreach (var dimension in _axis0Dimensions) {
						// IndexOf is a linear search per dimension. It only decides whether to add
						// a comma, and it works because dimension names are unique.
						if (_axis0Dimensions.IndexOf(dimension) > 0) {
							sb.Append(",");
						}
						// Cells are addressed as [dim].[hierarchy].[element], with the hierarchy
						// name equal to the dimension name.
						sb.Append("[").Append(dimensionDimensionsBracketedName[dimension]).Append("].[").Append(dimensionDimensionsBracketedName[dimension]).Append("].[").Append(row[dimension].ToString().EncodeBracketedObjectNameForMdx()).Append("]");
					}
					sb.Append(")");
					_axis0TupleStatements.Add(sb.ToString());
				}
			}
		}
		/// <summary>
		/// Returns the tuple that will used as the where slicer clause statement.
		/// </summary>
		private void GetWhereClauseTuple() {
			if (_whereClauseStatement == null) {
				if (_filterDimensions.Count == 0) {
					_whereClauseStatement = "";
				} else {
					StringBuilder sb = new StringBuilder(" where (");
					foreach (var dimension in _filterDimensions) {
						if (_filterDimensions.IndexOf(dimension) > 0) {
							sb.Append(",");
						}
						// Row 0 is used because each filter dimension has the same value in every
						// row.
						sb.Append("[").Append(dimension.EncodeBracketedObjectNameForMdx()).Append("].[").Append(dimension.EncodeBracketedObjectNameForMdx()).Append("].[").Append(_sourceValueRequests.Rows[0][dimension].ToString().EncodeBracketedObjectNameForMdx()).Append("]");
					}
					sb.Append(")");
					_whereClauseStatement = sb.ToString();
				}
			}
		}
	}
}
