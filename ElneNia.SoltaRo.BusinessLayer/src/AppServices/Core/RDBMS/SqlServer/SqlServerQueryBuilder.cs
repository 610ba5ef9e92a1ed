/*
 * Builds the SQL Server text and parameters that list the journal entries of one cube, narrowed by
 * filter DTOs and batch IDs. On the first read of QueryParameters or of any clause list, the
 * filters are turned at once into three kinds of clause strings and one shared parameter list.
 * GetEntryDescriptorsQuery splices those clauses into constant fragments, so its text and
 * QueryParameters belong on the same command. Entry-level clauses and batch IDs narrow the outer
 * query and both element subqueries, line-comment clauses only the outer query, and
 * dimension-member clauses only the element subqueries. @cubeName is never in QueryParameters.
 */
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;
using ElneNia.SoltaRo.Framework.Data.Journals;
using ElneNia.Utils.Static;
using System.Data;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.RDBMS.SqlServer;

public class SqlServerQueryBuilder
{
	/// <summary>
	/// Clause fragments are stored without a leading "and"; GetEntryDescriptorsQuery prepends " and
	/// " to each. All four fields stay null until the first read of one of the public lists, and
	/// are then filled in one pass.
	/// </summary>
	private List<string>? _whereClauseItems;
	private List<string>? _lineWhereClauseItems;
	private List<string>? _dimensionMemberWhereClauseItems;
	private List<SqlParameter>? _queryParameters;

	public SqlServerQueryBuilder(List<JournalEntryFilterDto> entryFilters, JournalEntrySortOption sortOptions,
		List<int> batchIDs, int maxCountItems)
	{
		// A null filter list or sort option becomes an empty or default one, but batchIDs is kept
		// as given, even null, which the batch checks handle with ?.
		EntryFilters = entryFilters ?? new List<JournalEntryFilterDto>(0);
		SortOptions = sortOptions ?? new JournalEntrySortOption();
		BatchIdList = batchIDs;
		MaxCountItems = maxCountItems;
	}

	public int MaxCountItems { get; }
	public List<JournalEntryFilterDto> EntryFilters { get; }
	public JournalEntrySortOption SortOptions { get; }

	public List<int> BatchIdList{ get; }

	/// <summary>
	/// Reading any of these four lists builds all of them at once. The result is cached, so filters
	/// added to EntryFilters after the first read are not reflected.
	/// </summary>
	public List<SqlParameter> QueryParameters
	{
		get
		{
			if (_queryParameters == null)
				RefreshAllWhereClauseItemsAndParameters();

			return _queryParameters ?? new List<SqlParameter>(0);
		}
	}

	public List<string> WhereClauseItems
	{
		get
		{
			if (_whereClauseItems == null)
				RefreshAllWhereClauseItemsAndParameters();

			return _whereClauseItems ?? new List<string>(0);
		}
	}

	public List<string> LineWhereClauseItems
	{
		get
		{
			if (_lineWhereClauseItems == null)
				RefreshAllWhereClauseItemsAndParameters();

			return _lineWhereClauseItems ?? new List<string>(0);
		}
	}

	public List<string> DimensionMemberWhereClauseItems
	{
		get
		{
			if (_dimensionMemberWhereClauseItems == null)
				RefreshAllWhereClauseItemsAndParameters();

			return _dimensionMemberWhereClauseItems ?? new List<string>(0);
		}
	}

	public string BatchIDsWhereClause
	{
		get
		{
			if (BatchIdList?.Count > 0)
			{
				// IDs are ints joined inline, not parameters; for [3, 7] this yields "
				// [JournalEntries].[IntercompanyBatchID] in (3,7)".
				return " [JournalEntries].[IntercompanyBatchID] in (" + string.Join(",", BatchIdList ?? new List<int>(0)) + ")";
			}
			else
			{
				// The clause carries no " and " prefix, so callers must check the list themselves
				// before appending it, as GetEntryDescriptorsQuery does.
				return "";
			}
		}
	}
	
	public string SortClause
	{
		get
		{
			// Only EntryNumberSort and EntryDateSort produce an order by. Any other sort type returns an
			// empty clause and leaves the row order to the server.
			var orderDir = SortOptions.SortAscending ? "asc" : "desc";
			switch (SortOptions.SortType)
			{
				case JournalEntrySortType.EntryNumberSort:
					return " order by [JournalEntries].[EntryNumber] " + orderDir;
				case JournalEntrySortType.EntryDateSort:
					return " order by [JournalEntries].[LastUpdated] " + orderDir;
			}
			return "";
		}
	}

	public string GetEntryDescriptorsQuery()
	{
		var descriptorQuery = DescriptorsSelectStatementSnippet1;
		var descriptorQueryForDimensionMembers1 = DescriptorsSelectStatementSnippet2;
		var descriptorQueryForDimensionMembers2 = DescriptorsSelectStatementSnippet3;
		var descriptorQueryForDimensionMemberCountFilter = DescriptorsSelectStatementSnippet4;

		// A MaxCountItems of 50 gives "select distinct top 50" ahead of the column list, while
		// zero or a negative value adds no limit. Distinct is needed because the outer query joins
		// every entry line, so an entry repeats once per line.
		descriptorQuery = $"select distinct{(MaxCountItems > 0 ? " top " + MaxCountItems : "")}" + descriptorQuery;

		// Batch IDs narrow the outer query and both union branches of the element subquery alike.
		if (BatchIdList?.Count > 0)
		{
			var batchIDsWhereClause = BatchIDsWhereClause;
			descriptorQuery += " and " + batchIDsWhereClause;
			descriptorQueryForDimensionMembers1 += " and " + batchIDsWhereClause;
			descriptorQueryForDimensionMembers2 += " and " + batchIDsWhereClause;
		}

		// Entry-level clauses go into both element branches too; those branches repeat the status,
		// group and user joins so the same column names resolve there.
		foreach (var clause in WhereClauseItems)
		{
			descriptorQuery += " and " + clause;
			descriptorQueryForDimensionMembers1 += " and " + clause;
			descriptorQueryForDimensionMembers2 += " and " + clause;
		}

		// Line-comment clauses name [JournalEntryLines], which only the outer query joins, so they
		// cannot go into the element branches.
		foreach (var clause in LineWhereClauseItems)
		{
			descriptorQuery += " and " + clause;
		}

		// Dimension filters are ORed together, and the having clause then requires every filter to
		// be matched by at least one element row of the entry. For example, two filters need each
		// of them matched. A single filter matching twice does not count for the other.
		if (DimensionMemberWhereClauseItems.Count > 0)
		{
			// The ORed group follows each branch's own where conditions, so only element rows that
			// match some dimension filter reach ElementsLookup.
			descriptorQueryForDimensionMembers1 += " and ( ";
			descriptorQueryForDimensionMembers2 += " and ( ";
			var i = 0;
			foreach (var filter in DimensionMemberWhereClauseItems)
			{
				descriptorQueryForDimensionMembers1 += (i > 0 ? " or " : "") + filter;
				descriptorQueryForDimensionMembers2 += (i > 0 ? " or " : "") + filter;
				i++;
			}
			descriptorQueryForDimensionMembers1 += " ) ";
			descriptorQueryForDimensionMembers2 += " ) ";
			// Per EntryID each max(...) is 0 or 1, so the sum counts how many distinct filters the
			// entry's line and header element rows matched, from 0 up to the filter count;
			// requiring at least the count means all of them.
			descriptorQueryForDimensionMemberCountFilter += "group by [EntryID] having "
				+ string.Join(" + ", DimensionMemberWhereClauseItems.Select(filter => "max(case when " + filter + " then 1 else 0 end)"))
				+ " >= " + DimensionMemberWhereClauseItems.Count;
		}

		// Pieces join in this order: the outer select and where, then the line branch, the header
		// branch, the close of ElementsLookup with any group by, the " ) " closing the in list,
		// and the sort. The in subquery stays even with no dimension filter, so only entries with
		// at least one line or header element row in the cube are listed.
		return descriptorQuery + descriptorQueryForDimensionMembers1 + descriptorQueryForDimensionMembers2 + descriptorQueryForDimensionMemberCountFilter + " ) " + SortClause;
	}

	public string GetEntryDescriptorsFilterMembersQuery()
	{
		return FilterMembersSnippet;
	}

	private void RefreshAllWhereClauseItemsAndParameters()
	{
		_queryParameters = new List<SqlParameter>(EntryFilters.Count);
		_whereClauseItems = new List<string>(EntryFilters.Count);
		_lineWhereClauseItems = new List<string>(1);
		_dimensionMemberWhereClauseItems = new List<string>(EntryFilters.Count);

		// filterIdx advances only after a filter yields a clause, so skipped and null filters use
		// no index. For example, EntryStatus Equal then DimensionMember BeginsWith give
		// "[JournalEntryStatus].[StatusShortDescription] = @FilterParam1_0" with @FilterParam1_0,
		// and "([DimensionName] = @DimensionNameFilter_1 and [ElementName] like @FilterParam1_1 +
		// '%')" with @DimensionNameFilter_1 and @FilterParam1_1.
		var filterIdx = 0;
		foreach (var filter in EntryFilters)
		{
			if (filter == null)
			{
				continue;
			}
			string? lhs;
			if (filter.FilterType == JournalEntryFilterType.DimensionMember)
			{
				lhs = GetWhereClauseLhsForDimensionMemberFilter(filter, filterIdx);
			} 
			else
			{
				lhs = GetWhereClauseLhsForNonDimensionMemberFilter(filter);
			}

			// For EntryNumberList this can throw on bad JSON, and the exception reaches whichever
			// property triggered the build.
			var rhs = GetWhereClauseRhsForFilter(filter, filterIdx);
			// A filter whose type maps to no column, or whose option has no operator, is dropped
			// without error.
			if (lhs == null || rhs == null)
			{
				continue;
			}

			if (filter.FilterType == JournalEntryFilterType.DimensionMember)
			{
				// The dimension name gets its own parameter, and the ")" closes the parenthesis
				// that the left-hand side opened.
				_queryParameters.Add(GetDimensionNameParameter(filter, filterIdx));
				_dimensionMemberWhereClauseItems.Add(lhs + rhs + ")");
			}
			else if (filter.FilterType == JournalEntryFilterType.EntryLineComment)
			{
				_lineWhereClauseItems.Add(lhs + rhs);
			}
			else
			{
				_whereClauseItems.Add(lhs + rhs);
			}

			// An EntryNumberList filter embeds its values inline, so it adds no parameter.
			if (filter.FilterType != JournalEntryFilterType.EntryNumberList)
			{
				// add 1st filter param
				_queryParameters.Add(GetWhereClauseParameterForFilter(filter, filterIdx, 0));
			}

			// Only Between adds the second value, matching the @FilterParam2_ placeholder that its
			// right-hand side uses.
			if (filter.FilterOption == JournalEntryFilterOption.Between)
			{
				// add 2nd filter param as well
				_queryParameters.Add(GetWhereClauseParameterForFilter(filter, filterIdx, 1));
			}

			filterIdx++;
		}
	}

	/// <summary>
	/// Maps each entry-level filter type to its column; DimensionMember and any unlisted type give
	/// null, which makes the caller skip the filter.
	/// </summary>
	private string? GetWhereClauseLhsForNonDimensionMemberFilter(JournalEntryFilterDto filter)
	{
		string? result = null;
		switch (filter.FilterType)
		{
			case JournalEntryFilterType.EntryNumber:
			case JournalEntryFilterType.EntryNumberList:
				result = "[JournalEntries].[EntryNumber]";
				break;
			case JournalEntryFilterType.EntryStatus:
				result = "[JournalEntryStatus].[StatusShortDescription]";
				break;
			case JournalEntryFilterType.AuthorId:
				result = "[Users].[UserDisplayName]";
				break;
			case JournalEntryFilterType.Group:
				result = "[Groups].[GroupName]";
				break;
			case JournalEntryFilterType.LastUpdated:
				result = "[JournalEntries].[LastUpdated]";
				break;
			case JournalEntryFilterType.EntryDescription:
				result = "[JournalEntries].[Description]";
				break;
			case JournalEntryFilterType.EntryLineComment:
				result = "[JournalEntryLines].[Comment]";
				break;
		}

		if (result != null && IsFilterOnNullableField(filter))
		{
			// Group comes through a left join and a line comment may be null; mapping null to ''
			// lets negative options such as NotEqual or DoesNotContain keep those rows, since
			// comparing a SQL null yields unknown and would drop them.
			result = "COALESCE(" + result + ", '')";
		}

		return result;
	}

	private string? GetWhereClauseLhsForDimensionMemberFilter(JournalEntryFilterDto filter, int filterIdx)
	{
		if (filter.FilterType == JournalEntryFilterType.DimensionMember)
		{
			// The parenthesis is left open so the right-hand side can follow [ElementName], and
			// the caller closes it. Column names are unqualified so the same text fits both the
			// branch where clauses and the having over ElementsLookup's aliases.
			return $"([DimensionName] = {GetDimensionParamFilterId(filterIdx)} and [ElementName]";
		}
		return null;
	}

	private string GetDimensionParamFilterId(int filterIdx)
	{
		return "@DimensionNameFilter_" + filterIdx;
	}

	private string? GetWhereClauseRhsForFilter(JournalEntryFilterDto filter, int filterIdx)
	{
		if (filter.FilterType == JournalEntryFilterType.EntryNumberList)
		{
			List<string>? entryIDs;
			try
			{
				// FilterParameter1 must hold a JSON array of strings, such as ["A1","B2"].
				entryIDs = JsonConvert.DeserializeObject<List<string>>(filter.FilterParameter1);
			}
			catch (Exception ex)
			{
				// Any deserialization error is rethrown with the filter type's display name.
				throw new InvalidJournalFilterException(ex, filter.FilterType.GetDisplayName());
			}
			if (entryIDs?.Count == 0)
			{
				// An empty list matches no entry.
				return " in (null)";
			}
			// Values are inlined as quoted literals with each quote doubled, so ["A1","O'B"]
			// becomes " in ('A1','O''B')"; that is why no parameter is added for this type.
			return " in (" + string.Join(',', entryIDs!.Select(entry => "'" + entry.Replace("'", "''") + "'")) + ")";
		}
		// Every other option compares against a named placeholder. For the like options the %
		// wildcards are joined in SQL, so Contains tests like '%' + @FilterParam1_n + '%'.
		switch (filter.FilterOption)
		{
			case JournalEntryFilterOption.Equal:
				return " = " + GetParamFilterId1(filterIdx);
			case JournalEntryFilterOption.Contains:
				return " like '%' + " + GetParamFilterId1(filterIdx) + " + '%'";
			case JournalEntryFilterOption.BeginsWith:
				return " like " + GetParamFilterId1(filterIdx) + " + '%'";
			case JournalEntryFilterOption.EndsWith:
				return " like '%' + " + GetParamFilterId1(filterIdx);
			case JournalEntryFilterOption.Between:
				return " between " + GetParamFilterId1(filterIdx) + " and " + GetParamFilterId2(filterIdx);
			case JournalEntryFilterOption.GreaterThan:
				return " > " + GetParamFilterId1(filterIdx);
			case JournalEntryFilterOption.LessThan:
				return " < " + GetParamFilterId1(filterIdx);
			case JournalEntryFilterOption.GreaterThanOrEqualTo:
				return " >= " + GetParamFilterId1(filterIdx);
			case JournalEntryFilterOption.LessThanOrEqualTo:
				return " <= " + GetParamFilterId1(filterIdx);
			case JournalEntryFilterOption.NotEqual:
				return " <> " + GetParamFilterId1(filterIdx);
			case JournalEntryFilterOption.DoesNotContain:
				return " not like '%' + " + GetParamFilterId1(filterIdx) + " + '%'";
			case JournalEntryFilterOption.DoesNotBeginWith:
				return " not like " + GetParamFilterId1(filterIdx) + " + '%'";
			case JournalEntryFilterOption.DoesNotEndWith:
				return " not like '%' + " + GetParamFilterId1(filterIdx);
		}
		// An option not listed here gives null, and the filter is skipped.
		return null;
	}

	private string GetParamFilterId1(int filterIdx)
	{
		return "@FilterParam1_" + filterIdx;
	}

	private string GetParamFilterId2(int filterIdx)
	{
		return "@FilterParam2_" + filterIdx;
	}

	// Add parameter for Dimension Name - Supports filtering by Dimension
	private SqlParameter GetDimensionNameParameter(JournalEntryFilterDto filter, int filterIdx)
	{
		// Null, empty and whitespace-only names are rejected, which aborts the whole clause build;
		// a valid name is sent untrimmed.
		if( filter.FilterDimension == null || filter.FilterDimension.Trim() == "")
		{
			throw new ArgumentException("Filter dimension names cannot be blank.");
		}
		return new SqlParameter(GetDimensionParamFilterId(filterIdx), SqlDbType.NVarChar)
		{
			Value = filter.FilterDimension
		};
	}
	private SqlParameter GetWhereClauseParameterForFilter(JournalEntryFilterDto filter, int filterIdx, int paramIdx = 0)
	{
		var result =
			new SqlParameter(
				paramIdx == 0 ? GetParamFilterId1(filterIdx) : GetParamFilterId2(filterIdx),
				GetParameterTypeForFilter(filter.FilterType));

		var filterParam = paramIdx == 0 ? filter.FilterParameter1 ?? "" : filter.FilterParameter2 ?? "";

		// Dates are parsed with DateTime.TryParse under the current culture; an empty value
		// becomes DateTime.MinValue and any other unparsable text throws.
		if (result.SqlDbType == SqlDbType.DateTime)
		{
			if (DateTime.TryParse(filterParam, out var dateTimeParam))
			{
				result.Value = dateTimeParam;
			}
			else if (filterParam == "")
			{
				result.Value = DateTime.MinValue;
			}
			else
			{
				throw new InvalidCastException("Unable to convert specified filter value to Date/Time value: " + filterParam);
			}
		}
		else
		{
			// Every non-date filter, entry numbers included, is sent as an NVarChar string.
			result.Value = filterParam;
		}

		return result;
	}

	private SqlDbType GetParameterTypeForFilter(JournalEntryFilterType filterType)
	{
		// Only LastUpdated compares as a date; every other filter type is text.
		if (filterType == JournalEntryFilterType.LastUpdated)
			return SqlDbType.DateTime;

		return SqlDbType.NVarChar;
	}

	private bool IsFilterOnNullableField(JournalEntryFilterDto filter)
		=> filter.FilterType == JournalEntryFilterType.EntryLineComment || filter.FilterType == JournalEntryFilterType.Group;

	/// <summary>
	/// Outer column list and joins, meant to follow the "select distinct" prefix. It ends inside
	/// the where clause, so every later piece starts with " and ".
	/// </summary>
	private const string DescriptorsSelectStatementSnippet1 =
		@"
                                            [Cubes].[CubeName],
                                            [JournalEntries].[EntryID],
                                            [JournalEntries].[EntryNumber],
                                            [JournalEntries].[IntercompanyBatchID],
                                            [JournalEntryStatus].[StatusShortDescription],
                                            [JournalEntries].[Description],
                                            [JournalEntries].[LastUpdatedBy],
                                            [Users].[UserDisplayName],
                                            [Groups].[GroupName],
                                            [JournalEntries].[LastUpdated]
                                           from 
                                            [JournalEntries]
                                            join [Cubes] on [JournalEntries].[CubeID] = [Cubes].[CubeID]
                                            join [JournalEntryStatus] on [JournalEntries].[StatusID] = [JournalEntryStatus].[StatusID]
                                            left join [Groups] on [JournalEntries].[GroupID] = [Groups].[GroupID]
                                            left join [Users] on [JournalEntries].[LastUpdatedBy] = [Users].[UserName]
                                            join [JournalEntryLines] on [JournalEntries].[EntryID] = [JournalEntryLines].[EntryID]
                                           where
                                            [Cubes].[CubeName] = @cubeName ";

	/// <summary>
	/// Opens the "EntryID in (" subquery and, inside it, the derived table ElementsLookup with its
	/// line-element branch; GetEntryDescriptorsQuery closes both.
	/// </summary>
	private const string DescriptorsSelectStatementSnippet2 =
		@"  and [JournalEntries].[EntryID] in 
                                                    (select distinct EntryID from
                                                      (select distinct
                                                          [JournalEntryLineElements].[EntryID] as [EntryID],
                                                          [Dimensions].[DimensionName] as [DimensionName],
                                                          [JournalEntryLineElements].[ElementName] as [ElementName]
                                                          from
                                                          [JournalEntryLineElements]
                                                          join [Dimensions] on [JournalEntryLineElements].[DimensionID] = [Dimensions].[DimensionID]
                                                          join [JournalEntries] ON [JournalEntryLineElements].[EntryID] = [JournalEntries].[EntryID]
                                                          join [Cubes] on [JournalEntries].[CubeID] = [Cubes].[CubeID]
                                                          join [JournalEntryStatus] on [JournalEntries].[StatusID] = [JournalEntryStatus].[StatusID]
                                                          left join [Groups] on [JournalEntries].[GroupID] = [Groups].[GroupID]
                                                          left join [Users] on [JournalEntries].[LastUpdatedBy] = [Users].[UserName]
                                                        where
                                                          [Cubes].[CubeName] = @cubeName ";

	/// <summary>
	/// Adds header-element rows to ElementsLookup, so dimension filters can match an entry through
	/// either its lines or its header.
	/// </summary>
	private const string DescriptorsSelectStatementSnippet3 =
		@"      union all
                                                      select distinct
                                                          [JournalEntryHeaderElements].[EntryID] as [EntryID],
                                                          [Dimensions].[DimensionName] as [DimensionName],
                                                          [JournalEntryHeaderElements].[ElementName] as [ElementName]
                                                          from
                                                          [JournalEntryHeaderElements]
                                                          join [Dimensions] on [JournalEntryHeaderElements].[DimensionID] = [Dimensions].[DimensionID]
                                                          join [JournalEntries] ON [JournalEntryHeaderElements].[EntryID] = [JournalEntries].[EntryID]
                                                          join [Cubes] on [JournalEntries].[CubeID] = [Cubes].[CubeID]
                                                          join [JournalEntryStatus] on [JournalEntries].[StatusID] = [JournalEntryStatus].[StatusID]
                                                          left join [Groups] on [JournalEntries].[GroupID] = [Groups].[GroupID]
                                                          left join [Users] on [JournalEntries].[LastUpdatedBy] = [Users].[UserName]
                                                        where
                                                          [Cubes].[CubeName] = @cubeName ";

	/// <summary>
	/// Closes the derived table; the group by and having for dimension filters are appended after
	/// it.
	/// </summary>
	private const string DescriptorsSelectStatementSnippet4 = @"        ) as ElementsLookup 
                                                    ";

	/// <summary>
	/// Lists the distinct element names of one dimension used on the lines or headers of the cube's
	/// entries that have lines, excluding status IDs 4 and 5.
	/// </summary>
	private const string FilterMembersSnippet =
		@"
                select distinct
                 [ElementsLookup].[ElementName]
                from 
                 [JournalEntries]
                 join [Cubes] on [JournalEntries].[CubeID] = [Cubes].[CubeID]
                 join [JournalEntryStatus] on [JournalEntries].[StatusID] = [JournalEntryStatus].[StatusID]
                 join [JournalEntryLines] on [JournalEntries].[EntryID] = [JournalEntryLines].[EntryID]
                 join 
		                (select distinct
			                [JournalEntryLineElements].[EntryID] as [EntryID],
			                [Dimensions].[DimensionName] as [DimensionName],
			                [JournalEntryLineElements].[ElementName] as [ElementName]
			                from
			                [JournalEntryLineElements]
			                join [Dimensions] on [JournalEntryLineElements].[DimensionID] = [Dimensions].[DimensionID]
			                join [JournalEntries] ON [JournalEntryLineElements].[EntryID] = [JournalEntries].[EntryID]
			                join [Cubes] on [JournalEntries].[CubeID] = [Cubes].[CubeID]
		                where
			                [Cubes].[CubeName] = @cubeName and
			                [Dimensions].DimensionName = @dimensionName
	                union all
		                select distinct
			                [JournalEntryHeaderElements].[EntryID] as [EntryID],
			                [Dimensions].[DimensionName] as [DimensionName],
			                [JournalEntryHeaderElements].[ElementName] as [ElementName]
			                from
			                [JournalEntryHeaderElements]
			                join [Dimensions] on [JournalEntryHeaderElements].[DimensionID] = [Dimensions].[DimensionID]
			                join [JournalEntries] ON [JournalEntryHeaderElements].[EntryID] = [JournalEntries].[EntryID]
			                join [Cubes] on [JournalEntries].[CubeID] = [Cubes].[CubeID]
		                where
			                [Cubes].[CubeName] = @cubeName and
			                [Dimensions].DimensionName = @dimensionName
					                ) as ElementsLookup 
	                on JournalEntries.EntryID = ElementsLookup.EntryID
	                where JournalEntries.StatusID NOT IN (4, 5)
";
}
