using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ElneNia.Toolkit.Utils;

namespace ElneNia.TM1.REST.Server {
	internal static class CubeValueBatchTools {
		/// <summary>
		/// Creates a DataTable from a list of cube value requests; specially designated for use in cube value batch requests.
		/// </summary>
		/// <param name="dimensionNames">A list of dimension names, in the order they appear in the cube.</param>
		/// <param name="cubeValueRequests">A list of value request tuples as outputted via cube.GetCellTuple. This list must be in the same order as dimension names available in the cube, in order to properly tie it to the dimension names.</param>
		/// <returns></returns>
		/// <exception cref="ArgumentNullException"></exception>
		/// <exception cref="ArgumentException"></exception>
		/// <exception cref="ArgumentOutOfRangeException"></exception>
		internal static DataTable PopulateDataTableFromCubeRequests(List<string> dimensionNames, List<List<ICellTupleItem>> cubeValueRequests, ref Dictionary<string, UserDefinedCalc> udcAggregateMappings) {
			// The caller's map is always replaced, so mappings from an earlier batch do not carry
			// over.
			udcAggregateMappings = new Dictionary<string, UserDefinedCalc>(0, new CaseAndSpaceInsensitiveComparer());
			var lookupUdcAggregate = new Dictionary<string, string>(new CaseAndSpaceInsensitiveComparer());
			if (dimensionNames == null || dimensionNames.Count == 0) {
				throw new ArgumentNullException("dimensionNames", "A list of dimension names is required.");
			}
			if (cubeValueRequests == null || cubeValueRequests.Count == 0) {
				throw new ArgumentNullException("cubeValueRequests", "A list of cube value requests is required.");
			}
			if (dimensionNames.Count <= 1 || dimensionNames.Count > Cube.MaximumDimensions) {
				throw new ArgumentOutOfRangeException("dimensionNames", "Invalid number of dimensions specified in the cube.");
			}
			// Duplicates are found without regard to case or spaces; "Region" and "re gion" count
			// as the same name.
			var dups = dimensionNames.GroupBy(name => name, new CaseAndSpaceInsensitiveComparer()).Where(n => n.Count() > 1).Select(n => n.Key).ToList();
			if (dups.Count > 0) {
				throw new ArgumentException("Duplicate dimension names are not allowed: " + string.Join(",", dups), "dimensionNames");
			}
			if (dimensionNames.Select(StringHelperFunctions.StripSpacesFromString).Where(string.IsNullOrWhiteSpace).ToList().Count > 0) {
				throw new ArgumentException("Blank/whitespace dimension names are not allowed", "dimensionNames");
			}

			// Null requests count as zero keys, so any null or short request fails the length
			// check below.
			int maxKeyPopulation = cubeValueRequests.Max(request => request?.Count ?? 0);
			int minKeyPopulation = cubeValueRequests.Min(request => request?.Count ?? 0);

			if (maxKeyPopulation != dimensionNames.Count || minKeyPopulation != dimensionNames.Count) {
				throw new ArgumentOutOfRangeException("cubeValueRequests", "The number of element keys does not match the number of dimensions in the cube.");
			}
			DataTable results = new DataTable();
			foreach (var dimensionName in dimensionNames) {
				var column = results.Columns.Add(dimensionName, typeof(string));
				// Columns are read-only; values can only be set before the row is added to the
				// table.
				column.ReadOnly = true;
			}
			results.BeginLoadData();
			foreach (var request in cubeValueRequests) {
				DataRow newRow = results.NewRow();
				for (int p = 0; p < request.Count; ++p) {
					ICellTupleItem item = request[p];
					if (item is CellUdcTupleItem udcItem) {
						var udc = udcItem.Calculation;
						var uppercaseName = item.Name;
						// Calculations sharing a name, ignoring case and spaces, are registered
						// once and reuse the first internal ID.
						if (!lookupUdcAggregate.ContainsKey(uppercaseName)) {
							udcAggregateMappings.Add(udc.InternalId, udc);
							lookupUdcAggregate.Add(uppercaseName, udc.InternalId);
						}
						// The cell stores the internal ID rather than the name, so the MDX refers
						// to the calculated member.
						newRow[p] = lookupUdcAggregate[uppercaseName];
					} else {
						newRow[p] = request[p].Name;
					}
				}
				results.Rows.Add(newRow);
			}
			results.EndLoadData();
			return results;
		}

		/// <summary>
		/// Returns the distinct elements in a column.
		/// </summary>
		/// <param name="table"></param>
		/// <param name="column"></param>
		/// <returns></returns>
		internal static List<string> GetUniqueKeysFromDataTableColumn(DataTable table, DataColumn column) {
			if (table == null) {
				throw new ArgumentNullException("table","A valid data table is required.");
			}
			if (column == null) {
				throw new ArgumentException("A valid data column is required.", "column");
			}
			// Distinct is ordinal here, unlike the case-insensitive comparers used elsewhere. A
			// count of 1 marks the dimension as a slicer.
			return table.AsEnumerable().Select(row => row.Field<string>(column.ColumnName)).Distinct().ToList();
		}
		/// <summary>
		/// Outputs a list of members in a format parallel to the Member type, while also substituting the original "subset" value on formula members.
		/// </summary>
		/// <param name="members">The input member collection.</param>
		/// <param name="udcLookups">A lookup of the UserDefinedCalc, keyed by their internal MUN.</param>
		/// <returns>A member list with original values replaced.</returns>
		internal static List<IMember> GetMembersWithOriginalSubsetMappings(List<IMember> members, Dictionary<string, UserDefinedCalc> udcLookups) {
			List<IMember> results = new List<IMember>(members.Count);
			for (int i = 0; i < members.Count; ++i) {
				IMember m = members[i];
				// Only formula members whose name is a known internal ID are mapped back to the
				// caller's member name and MUN; other members pass through unchanged.
				if (m.Type == MemberType.Formula && udcLookups?.ContainsKey(m.Name) == true) {
					results.Add(new Member(
						udcLookups[m.Name].MemberName, 
						udcLookups[m.Name].Mun, 
						m.Ordinal, 
						m.Type, 
						m.Element
					));
				} else {
					results.Add(m);
				}
			}
			return results;
		}
		/// <summary>
		/// Outputs a list of members in a format parallel to the Member type, while also substituting the original "subset" value on formula members.
		/// </summary>
		/// <param name="members">The input member collection.</param>
		/// <param name="subsetLookups">A lookup of dimension and member name pairs, keyed by their internal MUN.</param>
		/// <returns>A member list with original values replaced.</returns>
		internal static List<IMember> GetMembersWithOriginalSubsetMappings(List<IMember> members, Dictionary<string, Tuple<string,string>> subsetLookups) {
			List<IMember> results = new List<IMember>(members.Count);
			for (int i = 0; i < members.Count; ++i) {
				IMember m = members[i];
				if (m.Type == MemberType.Formula && subsetLookups?.ContainsKey(m.Name) == true) {
					results.Add( new Member(
						subsetLookups[m.Name].Item2, 
						$"[{subsetLookups[m.Name].Item1}].[{subsetLookups[m.Name].Item1}].[{subsetLookups[m.Name].Item2}]", 
						m.Ordinal, 
						m.Type, 
						m.Element
					) );
				} else {
					results.Add(m);
				}
			}
			return results;
		}
	}
	
}
