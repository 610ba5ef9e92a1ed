using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;

using ElneNia.TM1.REST.Server.RESTUtils;
using ElneNia.Toolkit.Utils;

namespace ElneNia.TM1.REST.Server
{
    /// <summary>
    /// Represents a TM1 Cube Object.
    /// </summary>
    public class Cube : ITrackChanges
    {
		#region Constants

		/// <summary>
		/// Represents the maximum number of dimensions allowed in a cube.
		/// </summary>
		public const int MaximumDimensions = 256;

		#endregion Constants

        #region Fields

		private readonly RESTConnection _connection;

		private List<string> _cubeDimensionNames;
		private string _measuresDimensionName;
		private List<string> _stringElementNames;

		private readonly Version _serverVersion;

		// The object used for locking
		private object _lock = new object();

		#endregion Fields

		#region Constructors

		/// <summary>
		/// The constructor for the cube.
		/// </summary>
		private Cube()
		{
			// By default, the cube has not been changed.
			Changed = false;
		}

		/// <summary>
		/// The constructor for the cube.
		/// </summary>
		/// <param name="cachedConnection">The cached connection.</param>
		/// <param name="name">The name of the cube.</param>
		/// <param name="serverVersion">The version of the server.</param>
		internal Cube(RESTConnection cachedConnection, string name, Version serverVersion) : this()
		{
			_connection = cachedConnection;
			_serverVersion = serverVersion;
			Name = name;
		}

		#endregion Constructors

		#region Properties

		/// <summary>
		/// Gets the name of the cube object.
		/// </summary>
		public string Name { get; }

		/// <summary>
		/// Gets the object that contains the attributes for the cube.
		/// </summary>
		public AttributeValues ObjectAttributes { get; }

		/// <summary>
		/// Specifies whether the cube has been changed.
		/// </summary>
		public bool Changed { get; private set; }

		#endregion Properties

		#region Methods

		#region Public Methods -- Getting Cube Values

		/// <summary>
		/// Retrieves the values for a range of cube intersections. Note that the order of the values in the element names must correspond to the order of dimensions in the cube. 
		/// If the cube contains more dimensions than the request, then the first element of the defaulted dimensions will be used.
		/// 
		/// Furthermore, the element request arrays must be 257 items long, the last element of the request array specifies which string value element is requested. 
		/// If no string value requests are made, then the last element of each request must be 'null'.
		/// </summary>
		/// <param name="listOfCellValueRequests">A list (array) of element names to retrieve the cell values at. Must be 257 elements long.</param>
		/// <param name="coalesceEmpty">True if null values are to be coalesced, otherwise (and by default) false.</param>
		/// <param name="fetchSize">An optional fetch size. When using the unmanaged API, this can significantly speed up results retrieval.</param>
		/// <param name="zeroSuppress">Suppresses empty cells.</param>
		/// <param name="userDefinedCalcs">Any optional user defined calculations to use in the retrieval of the cube values.</param>
		/// <returns>A list of cell values.</returns>
		public List<CubeValueResult> GetValues(List<List<string>> listOfCellValueRequests, bool coalesceEmpty = false, int fetchSize = 0, bool zeroSuppress = false, Action<int> processedDelegate = null, List<UserDefinedCalc> userDefinedCalcs = null, CellRequestOptions options = null)
		{
			// Now get an instance of the batch processor
			CubeValueBatchRequest batchRequest = new CubeValueBatchRequest(Name, GetCubeDimensionList(), GetCubeMeasuresDimension(), GetStringElementList(), listOfCellValueRequests)
			{
				CoalesceEmpty = coalesceEmpty,
				ValueFetchSize = fetchSize,
				SuppressEmptyCells = zeroSuppress,
				ProcessedDelegate = processedDelegate
			};

			// Get the results
			try
			{
				return batchRequest.GetCubeValueResults(_connection, _serverVersion, options);
			}
			catch(Exception e)
			{
				throw new RESTResponseException("Error retrieving the batch of cube values.", e);
			}
		}

		/// <summary>
		/// Retrieves the values for a range of cube intersections. Note that the order of the values in the element names must correspond to the order of dimensions in the cube. 
		/// If the cube contains more dimensions than the request, then the first element of the defaulted dimensions will be used.
		/// 
		/// Furthermore, the element request arrays must be 257 items long, the last element of the request array specifies which string value element is requested. 
		/// If no string value requests are made, then the last element of each request must be 'null'.
		/// </summary>
		/// <param name="listOfTupleRequests">A list of tuple item requests to retrieve the cell values at.</param>
		/// <param name="coalesceEmpty">True if null values are to be coalesced, otherwise (and by default) false.</param>
		/// <param name="fetchSize">An optional fetch size. When using the unmanaged API, this can significantly speed up results retrieval.</param>
		/// <param name="zeroSuppress">Suppresses empty cells.</param>
		/// <returns>A list of cell values.</returns>
		public List<CubeValueResult> GetValues(List<List<ICellTupleItem>> listOfTupleRequests, bool coalesceEmpty = false, int fetchSize = 0, bool zeroSuppress = false, Action<int> processedDelegate = null, CellRequestOptions options = null)
		{
			// Now get an instance of the batch processor
			CubeValueBatchRequest batchRequest = new CubeValueBatchRequest(Name, GetCubeDimensionList(), GetCubeMeasuresDimension(), GetStringElementList(), listOfTupleRequests)
			{
				CoalesceEmpty = coalesceEmpty,
				ValueFetchSize = fetchSize,
				SuppressEmptyCells = zeroSuppress,
				ProcessedDelegate = processedDelegate
			};

			// Get the results
			try
			{
				return batchRequest.GetCubeValueResults(_connection, _serverVersion, options);
			}
			catch(Exception e)
			{
				throw new RESTResponseException("Error retrieving the batch of cube values.", e);
			}
		}

		/// <summary>
		/// Retrieves a single cube value. The list of element names must be equal in number to the amount of dimensions in the cube. 
		/// The order of the cube elements specified must match the order of dimensions in the cube itself.
		/// </summary>
		/// <param name="elementNames">A list of element names.</param>
		/// <param name="coalesceEmpty">True if null values are to be coalesced, otherwise (and by default) false.</param>
		/// <returns>A cube value result that contains the cell value.</returns>
		public CubeValueResult GetValue(List<string> elementNames, bool coalesceEmpty = false, CellRequestOptions options = null)
		{
			return GetValue(elementNames.Select(e => (ICellTupleItem)new CellMemberTupleItem(e)).ToList(), coalesceEmpty, options);
		}

		/// <summary>
		/// Retrieves a single cube value. The list of tuple items must be equal in number to the amount of dimensions in the cube. 
		/// The order of the cube elements specified must match the order of dimensions in the cube itself.
		/// </summary>
		/// <param name="tupleRequest">A list of tuple items.</param>
		/// <param name="coalesceEmpty">True if null values are to be coalesced, otherwise (and by default) false.</param>
		/// <returns>A cube value result that contains the cell value.</returns>
		public CubeValueResult GetValue(List<ICellTupleItem> tupleRequest, bool coalesceEmpty = false, CellRequestOptions options = null)
		{
			if ((_connection != null) && (tupleRequest != null))
			{
				// Get the results

				Cellset cellset = GetCellsetForCubeValues(tupleRequest, options, out Dictionary<string, UserDefinedCalc> udcLookups);

				if (cellset != null)
				{
					// Only a single-cell answer is accepted; any other count is treated as a
					// failure and falls through to the ArgumentException below once the cellset is
					// destroyed.
					if (cellset.Cells.Count == 1)
					{
						// Cell members whose ids match a user-defined calculation in
						// udcLookups are mapped back, so callers see the members they asked
						// for rather than the server's internal names.
						List<IMember> myCellMembers = CubeValueBatchTools.GetMembersWithOriginalSubsetMappings(cellset.Cells[0].Members, udcLookups);

						CubeValueResult result = new CubeValueResult
						{
							Value = cellset.Cells[0].Value,
							MemberKeys = myCellMembers.Select(m => m.UniqueName).ToList(),
							Members = myCellMembers,
							IsError = cellset.Cells[0].IsError,
							IsConsolidated = cellset.Cells[0].IsConsolidated,
							IsRuleDerived = cellset.Cells[0].IsRuleDerived,
							Updateable = cellset.Cells[0].Updateable,
						};

						// The cellset is destroyed before the checks below, which still read
						// cellset.Cells[0]; they rely on the cell data already held locally, not
						// on the server-side cellset.
						cellset.Destroy(); // Destory it as soon as we have the results so we can clear the server memory.

						// In case of extreme failure then a string is being returned with the error message.
						if (cellset.Cells[0].Value is string && IsNumericCell(cellset.Cells[0]))
						{
							result.IsError = true;
						}

						// Coalescing fills empty cells by type: numeric cells become 0.0, string
						// cells become "". Without coalesceEmpty the value stays null.
						if (!result.IsError && result.Value == null)
						{
							if (IsNumericCell(cellset.Cells[0]))
							{
								result.Value = coalesceEmpty ? 0.0 : (object)null;
							}
							else
							{
								result.Value = coalesceEmpty ? "" : (object)null;
							}
						}

						return result;
					}
					else
					{
						cellset.Destroy(); // Destory it as soon as we have the results so we can clear the server memory.
					}
				}
			}
			// Reached for a null connection, a null request, a null cellset or a cell count other
			// than one.
			throw new ArgumentException("Unable to retrieve the cube value.");
		}

		private bool IsNumericCell(Cell cell)
		{
			List<string> strElementList = GetStringElementList();

			if ((cell?.Members != null) && (strElementList != null))
			{
				// The string marker is looked up in the last cube dimension, matched on the
				// unique-name prefix "[dim]". For example, with dimensions A, B and C, a member
				// named "[C].[C].[Note]" counts as a string cell when "Note" is in the string
				// element list. This reads the cached _cubeDimensionNames, which
				// GetStringElementList has just filled.
				IMember strMember = cell.Members.FirstOrDefault(e => e.UniqueName.StartsWith("[" + _cubeDimensionNames[_cubeDimensionNames.Count - 1] + "]"));

				if ((strMember != null) && (strMember.Name != null) && strElementList.Contains(strMember.Name))
				{
					return false;
				}
			}

			// The default is numeric: with no members, no string list, or no match, the cell is
			// treated as numeric.
			return true;
		}

		#endregion Public Methods -- Getting Cube Values

		#region Public Methods -- Setting Cube Values

		/// <summary>
		/// Sets multiple cube values. The list of element names must be equal in number to the amount of dimensions in the cube. 
		/// The order of the cube dimensions must match the order of dimensions as they exist in the cube.
		/// </summary>
		/// <param name="updates">An array of tuples containing value elements and update tuples.</param>
		/// <param name="changeSetId">An optional change set ID to attach to the update.</param>
		/// <param name="preferAsync">True if asynchronous updates are to be preferred, otherwise (and by default) false.</param>
		public void SetValues(List<Tuple<List<string>, object>> updates, string changeSetId = null, bool preferAsync = false)
		{
			// GetCubeDimensionList returns a copy, so removing "Sandboxes" here leaves the cached
			// list unchanged.
			List<string> cubedims = GetCubeDimensionList();

			if(cubedims.Contains("Sandboxes"))
			{
				cubedims.Remove("Sandboxes");
			}

			List<Tuple<List<CubeValueTupleItem>, object>> cellvalues = new List<Tuple<List<CubeValueTupleItem>, object>>(updates.Count);

			foreach (Tuple<List<string>, object> request in updates)
			{
				// Each update must supply exactly one element per remaining dimension; one
				// wrong-length request rejects the whole batch before anything is sent.
				if (request.Item1.Count != cubedims.Count)
				{
					throw new ArgumentException($"Unable to retrieve the cube value: wrong number of elements specified. Expected {cubedims.Count} but received {request.Item1.Count} in one or more requests.");
				}

				List<CubeValueTupleItem> tuples = new List<CubeValueTupleItem>(cubedims.Count);

				for(int i = 0; i < request.Item1.Count; i++)
				{
					tuples.Add(new CubeValueTupleItem
					{
						DimensionName = cubedims[i],
						HierarchyName = null,
						ElementName = request.Item1[i]
					});
				}

				// Positions map one to one: element i is written against dimension i, with the
				// default hierarchy, because HierarchyName is null.
				cellvalues.Add(new Tuple<List<CubeValueTupleItem>, object>(tuples, request.Item2));
			}

			CubeUpdateValuesDefinition updateDefinition = new CubeUpdateValuesDefinition
			{
				ChangeSetId = changeSetId,
				ValuesToUpdate = cellvalues
			};

			// The asynchronous post is blocked on synchronously; ConfigureAwait(false) keeps the
			// continuation off the caller's context so the wait does not deadlock.
			using (CubeUpdateCellsPostTask task = RESTFactory.RunSinglePostQuery<CubeUpdateValuesDefinition, CubeUpdateCellsPostTask>(_connection, CancellationToken.None, 
							"CubeUpdateCells", $"Cubes('{RESTTools.EncodeEntityNameForUrlString(this.Name)}')/{updateDefinition.RestAction}{updateDefinition.RestQueryParameters}", updateDefinition, preferAsync, true).ConfigureAwait(false).GetAwaiter().GetResult())
			{
				RESTTools.CheckForAndThrowRestResponseException(task);
			}
		}

		/// <summary>
		/// Sets a string cube value. The list of element names must be equal in number to the amount of dimensions in the cube. 
		/// The order of the cube dimensions must match the order of dimensions as they exist in the cube.
		/// </summary>
		/// <param name="value">The string value being set in the new cube cell.</param>
		/// <param name="elementNames">A list of element names.</param>
		/// <param name="changeSetId">An optional change set ID to attach to the update.</param>
		public void SetValue(string value, List<string> elementNames, string changeSetId = null)
		{
			if ((_connection != null) && (elementNames != null))
			{
				// Get a cellset to update with our values.
				Cellset cellsetToUpdate = GetCellsetForCubeValues(elementNames, null, out Dictionary<string, UserDefinedCalc> udcLookups);

				if ((cellsetToUpdate != null) && (cellsetToUpdate.Cells.Count == 1))
				{
					// Always true here, because the outer condition already requires exactly one
					// cell.
					if (cellsetToUpdate.Cells.Count == 1)
					{
						cellsetToUpdate.SetValue(value, 0, changeSetId);
						cellsetToUpdate.Destroy();
						return;
					}
					else
					{
						cellsetToUpdate.Destroy();
					}
				}
			}
			throw new ArgumentException("Unable to set the cube value.");
		}

		/// <summary>
		/// Sets a double cube value. The list of element names must be equal in number to the amount of dimensions in the cube. 
		/// The order of the cube dimensions must match the order of dimensions as they exist in the cube.
		/// </summary>
		/// <param name="value">The double value being set in the new cube cell.</param>
		/// <param name="elementNames">A list of element names.</param>
		/// <param name="changeSetId">An optional change set ID to attach to the update.</param>
		/// <param name="proportionalSpread">If enabled, applies proportional spreading to the update cell. Note that cube rules will be bypassed on consolidated cells.</param>
		public void SetValue(double value, List<string> elementNames, string changeSetId = null, bool proportionalSpread = false)
		{
			if ((_connection != null) && (elementNames != null))
			{
				// Get a cellset to update with our values.
				Cellset cellsetToUpdate = GetCellsetForCubeValues(elementNames, null, out Dictionary<string, UserDefinedCalc> udcLookups);

				if ((cellsetToUpdate != null) && (cellsetToUpdate.Cells.Count == 1))
				{
					Cell cell = cellsetToUpdate.Cells[0];

					// A non-string cell gets a "P" prefix when it is consolidated, and then a
					// spread is requested regardless of proportionalSpread. Only when
					// IsConsolidated is unknown does proportionalSpread decide. For example, 100
					// on a consolidated cell is sent as "P100".
					if (!(cell.Value is string) && (cell.IsConsolidated ?? proportionalSpread))
					{
						// The value is formatted with the invariant culture, so the decimal
						// separator in the sent text does not depend on the thread culture.
						cellsetToUpdate.SetValue("P" + value.ToString(CultureInfo.InvariantCulture), 0, changeSetId);
					}
					else
					{
						cellsetToUpdate.SetValue(value, 0, changeSetId);
					}

					cellsetToUpdate.Destroy();
					return;
				}
				else
				{
					cellsetToUpdate?.Destroy();
				}
			}
			throw new ArgumentException("Unable to set the cube value.");
		}
		
		#endregion Public Methods -- Setting Cube Values

		#region Public Methods -- Other

		/// <summary>
		/// Updates the cube's cellset attribute data from the destination TM1 server.
		/// </summary>
		public void Refresh()
		{
			// Clearing the caches makes the next request fetch the dimension layout, measures
			// dimension and string elements again from the server.
			_cubeDimensionNames = null;
			_measuresDimensionName = null;
			_stringElementNames = null;
		}

		#endregion Public Methods -- Other

		/// <summary>
		/// Creates a cellset for requests to get or set a single cube's cell value so the cube doesn't have to be massively resized for large cubes.
		/// </summary>
		/// <param name="elementNames">The list of element names specifying cell locations</param>
		/// <param name="options">Request options or null to use the default configured options.</param>
		/// <param name="udcLookups">An output that will have any user defined calculations found as keys and the return dictionary's key list
		///		lookup for the ordinalindex parameter of those calculation cells (meaning column 1 or 2).</param>
		/// <returns>The cellset for later retrieving a cell's value or location.</returns>
		private Cellset GetCellsetForCubeValues(List<string> elementNames, CellRequestOptions options, out Dictionary<string, UserDefinedCalc> udcLookups)
		{
			return GetCellsetForCubeValues(elementNames.Select(e => (ICellTupleItem)new CellMemberTupleItem(e)).ToList(), options, out udcLookups);
		}

		/// <summary>
		/// Retrieves a cellset for cube value requests.
		/// </summary>
		/// <param name="tupleItems">The list of tuple items. You must have the same number of items as the cube has dimensions.</param>
		/// <param name="options">Request options or null to use the default configured options.</param>
		/// <param name="udcLookups">The user-defined calculations discovered within the tuple items.</param>
		/// <returns>A cellset based on the tuple items or null if something went wrong.</returns>
		private Cellset GetCellsetForCubeValues(List<ICellTupleItem> tupleItems, CellRequestOptions options, out Dictionary<string, UserDefinedCalc> udcLookups)
		{
			List<string> cubedims = GetCubeDimensionList();
			udcLookups = new Dictionary<string, UserDefinedCalc>(new CaseAndSpaceInsensitiveComparer());
			List<string> termsAndCalcs = new List<string>();
			
			// The null-conditional makes a missing dimension list compare unequal, so the method
			// returns null instead of throwing. A count mismatch also returns null.
			if ((cubedims?.Count == tupleItems.Count))
			{
				List<string> elementNames = new List<string>(tupleItems.Count);

				string firstMemberOrCalc;

				// The first tuple item goes on axis 1 and the rest on axis 0, so together they
				// address exactly one cell. A calculation flagged as an error is sent as a plain
				// member name instead of a calculated member.
				if (tupleItems[0] is CellUdcTupleItem udcTuple && !udcTuple.Calculation.IsError)
				{
					termsAndCalcs.Add($"member {udcTuple.Calculation.InternalMun} as ({udcTuple.Calculation.Expression})");
					firstMemberOrCalc = udcTuple.Calculation.InternalMun;
					// Dictionary.Add throws if two items share the same InternalId. The keys are
					// compared ignoring case and spaces.
					udcLookups.Add(udcTuple.Calculation.InternalId, udcTuple.Calculation);
				}
				else
				{
					// Members are addressed as [dimension].[hierarchy].[element], where the
					// hierarchy name is taken to equal the dimension name.
					firstMemberOrCalc = $"[{cubedims[0].EncodeBracketedObjectNameForMdx()}].[{cubedims[0].EncodeBracketedObjectNameForMdx()}].[{tupleItems[0].Name.EncodeBracketedObjectNameForMdx()}]";
				}

				for (int i = 1; i < cubedims.Count; i++)
				{
					if (tupleItems[i] is CellUdcTupleItem udcTupleI && !udcTupleI.Calculation.IsError)
					{
						termsAndCalcs.Add($"member {udcTupleI.Calculation.InternalMun} as ({udcTupleI.Calculation.Expression})");
						elementNames.Add(udcTupleI.Calculation.InternalMun);
						udcLookups.Add(udcTupleI.Calculation.InternalId, udcTupleI.Calculation);
					}
					else
					{
						elementNames.Add($"[{cubedims[i].EncodeBracketedObjectNameForMdx()}].[{cubedims[i].EncodeBracketedObjectNameForMdx()}].[{tupleItems[i].Name.EncodeBracketedObjectNameForMdx()}]");
					}
				}
					
				// The "with" clause is emitted only when at least one calculated member is
				// defined. The query is, for example, "select {([B].[B].[b1],[C].[C].[c1])} on 0,
				// {([A].[A].[a1])} on 1 from [Cube]".
				string mdx = $"{(termsAndCalcs.Count > 0 ? "with " : "")}{string.Join(" ", termsAndCalcs)} select {{({string.Join(",", elementNames)})}} on 0, {{({firstMemberOrCalc})}} on 1 from [{this.Name.EncodeBracketedObjectNameForMdx()}]";

				// Construct a settings object:
				RESTCellsetRequestSettings settings = new RESTCellsetRequestSettings
				{
					ServerVersion = this._serverVersion,
					Endpoint = "ExecuteMDX",
					MdxQuery = mdx,
					Options = options,
				};

				using(CellsetCompleteCreatePostTask task = RESTFactory.RunSinglePostQuery<RESTCellsetRequestSettings, CellsetCompleteCreatePostTask>(_connection, CancellationToken.None, "CellsetCreate", null, settings).ConfigureAwait(false).GetAwaiter().GetResult())
				{
					RESTTools.CheckForAndThrowRestResponseException(task);
					return task.ParsedResponseValue;
				}
			}

			return null;
		}

		/// <summary>
		/// Gets the cube's measures dimension name or an empty string if there isn't a measures dimension.
		/// </summary>
		/// <returns>The name of the cube's measures dimension name or an empty string.</returns>
		private string GetCubeMeasuresDimension()
		{
			lock (_lock)
			{
				// An empty string is cached when the cube has no measures dimension, so null means
				// only "not yet fetched" and the server is queried once.
				if (_measuresDimensionName == null)
				{
					// Construct the URL String
					using (SimpleObjectNameGetTask task = RESTFactory.RunSingleGetQuery<SimpleObjectNameGetTask>(_connection, CancellationToken.None, "CubeMeasuresDimensionName", "Cubes('" + RESTTools.EncodeEntityNameForUrlString(Name) + "')/MeasuresDimension?$select=Name", RESTCallPreflightCheckLevel.CheckConnectionAndAuth).ConfigureAwait(false).GetAwaiter().GetResult())
					{
						// Check whether we had a REST error and run the response creation process.
						RESTTools.CheckForAndThrowRestResponseException(task);

						// Cache the measures dimension name
						_measuresDimensionName = task.ParsedResponseValue ?? "";
					}
				}
				return _measuresDimensionName;
			}
		}

		/// <summary>
		/// Gets the cube's dimension names in order of their definition in the cube.
		/// </summary>
		/// <returns>The list of cube dimension names in cube ordinal order.</returns>
		private List<string> GetCubeDimensionList()
		{
			lock (_lock)
			{
				if (_cubeDimensionNames == null)
				{
					// Construct the URL String
					using (SimpleObjectNameListGetTask task = RESTFactory.RunSingleGetQuery<SimpleObjectNameListGetTask>(_connection, CancellationToken.None, "CubeDimensionNameList", "Cubes('" + RESTTools.EncodeEntityNameForUrlString(Name) + "')/Dimensions?$select=Name", RESTCallPreflightCheckLevel.CheckConnectionAndAuth).ConfigureAwait(false).GetAwaiter().GetResult())
					{
						// Check whether we had a REST error and run the response creation process.
						RESTTools.CheckForAndThrowRestResponseException(task);

						// Cache the dimension names
						_cubeDimensionNames = task.ParsedResponseValue;
					}
				}

				// A copy is returned so callers such as SetValues can change their list without
				// corrupting the cache. A null cache yields an empty list.
				return _cubeDimensionNames?.ToList() ?? new List<string>();
			}
		}

		/// <summary>
		/// Gets the element list of string elements in the last dimension of the cube.
		/// </summary>
		/// <returns>The list of string elements in the string row dimension.</returns>
		private List<string> GetStringElementList()
		{
			lock(_lock)
			{
				// GetCubeDimensionList never returns null, so this only guards the first
				// condition. It also fills _cubeDimensionNames, which the URL below indexes. The
				// lock is re-entrant for the same thread, so the nested call does not block.
				if (_stringElementNames == null && GetCubeDimensionList() != null)
				{
					// Construct the URL String
					using (SimpleObjectNameListGetTask task = RESTFactory.RunSingleGetQuery<SimpleObjectNameListGetTask>(_connection, CancellationToken.None, "StringElementList", "Dimensions('" + RESTTools.EncodeEntityNameForUrlString(_cubeDimensionNames[_cubeDimensionNames.Count - 1]) + "')/DefaultHierarchy/Elements?$select=Name&$filter=Type eq  ibm.tm1.api.v1.ElementType'String'", RESTCallPreflightCheckLevel.CheckConnectionAndAuth).ConfigureAwait(false).GetAwaiter().GetResult())
					{
						// Check whether we had a REST error and run the response creation process.
						RESTTools.CheckForAndThrowRestResponseException(task);

						// Cache the string element names
						if (task != null)
						{
							if (task.ValidateTask())
							{
								// The cache is set only when the task validates; otherwise it
								// stays null and the query is retried on the next call.
								_stringElementNames = task.ParsedResponseValue;
							}
						}						
					}
				}

				return _stringElementNames;
			}
		}

		#endregion Methods
	}
}
