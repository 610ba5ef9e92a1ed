using System.Data;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.RDBMS.SqlServer;
using ElneNia.SoltaRo.Framework.Data.Journals;

namespace ElneNia.SoltaRo.BusinessLayer.Tests;

// The SQL side of listing journals: the journals service hands the user's filters and sort to this
// builder, whose SQL takes every filter value as a parameter.
public class JournalTests
{
    [Fact]
    public void JournalList_FiltersAndSortBecomeParameterisedSql()
    {
        var builder = new SqlServerQueryBuilder(new List<JournalEntryFilterDto>
        {
            new() { FilterType = JournalEntryFilterType.EntryNumber, FilterOption = JournalEntryFilterOption.BeginsWith, FilterParameter1 = "JE" },
            new() { FilterType = JournalEntryFilterType.LastUpdated, FilterOption = JournalEntryFilterOption.Between, FilterParameter1 = "2026-01-01", FilterParameter2 = "2026-01-31" },
            new() { FilterType = JournalEntryFilterType.EntryLineComment, FilterOption = JournalEntryFilterOption.DoesNotContain, FilterParameter1 = "x" }
        }, new JournalEntrySortOption { SortType = JournalEntrySortType.EntryDateSort, SortAscending = false }, null, 100);

        Assert.Equal(new[]
        {
            "[JournalEntries].[EntryNumber] like @FilterParam1_0 + '%'",
            "[JournalEntries].[LastUpdated] between @FilterParam1_1 and @FilterParam2_1"
        }, builder.WhereClauseItems);
        Assert.Equal("COALESCE([JournalEntryLines].[Comment], '') not like '%' + @FilterParam1_2 + '%'", Assert.Single(builder.LineWhereClauseItems));
        Assert.Equal(" order by [JournalEntries].[LastUpdated] desc", builder.SortClause);

        var parameters = builder.QueryParameters.ToDictionary(parameter => parameter.ParameterName);
        Assert.Equal("JE", parameters["@FilterParam1_0"].Value);
        Assert.Equal(SqlDbType.DateTime, parameters["@FilterParam2_1"].SqlDbType);
        Assert.Equal(new DateTime(2026, 1, 31), parameters["@FilterParam2_1"].Value);
    }

    [Fact]
    public void EntryNumberListFilter_InlinesQuotedNumbersAndRefusesBadJson()
    {
        var list = new SqlServerQueryBuilder(new List<JournalEntryFilterDto>
        {
            new() { FilterType = JournalEntryFilterType.EntryNumberList, FilterParameter1 = "[\"JE/1\",\"O'B\"]" }
        }, null, null, 100);
        Assert.Equal("[JournalEntries].[EntryNumber] in ('JE/1','O''B')", Assert.Single(list.WhereClauseItems));
        Assert.Empty(list.QueryParameters);

        var bad = new SqlServerQueryBuilder(new List<JournalEntryFilterDto>
        {
            new() { FilterType = JournalEntryFilterType.EntryNumberList, FilterParameter1 = "JE/1" }
        }, null, null, 100);
        Assert.Throws<InvalidJournalFilterException>(() => bad.WhereClauseItems);
    }
}
