/*
 * Collects a sheet's tuples, indexed both in insertion order and by key, and turns those still
 * lacking values into grouped report requests. GetTupleQueries builds the requests. Once they have
 * run, DistributeReportResponse or DistributeReportResponseError writes the results back to every
 * tuple sharing a vector's key. The row and column queries then read the tuples' state to find
 * rows and columns that hold data or are fully zero-suppressed.
 */
namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.Data;

using Aspose.Cells;
using System;
using System.Collections.Generic;
using System.Linq;
using API.CustomReportValues.Request;
using Metadata;

public class AITupleList
{
    /// <summary>
    /// Holds every added tuple in insertion order; several tuples may share one key.
    /// </summary>
    private readonly List<AITuple> _tuples = new List<AITuple>();
    /// <summary>
    /// Maps a key to all tuples added under it, so one response vector can update several cells.
    /// </summary>
    private readonly Dictionary<string, List<AITuple>> _tupleLookup = new Dictionary<string, List<AITuple>>();

    public void AddTuple(AITuple tuple)
    {
        // A tuple without a key can't be indexed, so it is refused before either collection
        // changes.
        if (string.IsNullOrEmpty(tuple.Key))
        {
            throw new Exception("Tuple has not been committed");
        }
        if (!_tupleLookup.ContainsKey(tuple.Key))
        {
            _tupleLookup[tuple.Key] = new List<AITuple>();
        }
        _tupleLookup[tuple.Key].Add(tuple);
        _tuples.Add(tuple);
    }


    public bool ContainsLocation(int row, int col)
    {
        return _tuples.Any(x => x.Row == row && x.Column == col);
    }

    public List<AITuple> GetAllTuples()
    {
        // Returns the internal list itself, so the caller's changes affect this instance.
        return _tuples;
    }

    public List<AIReport> GetTupleQueries(AdaptiveMetadata metadata)
    {
        var reports = new List<AIReport>();

        // Only valid tuples that still lack a value are queried.
        var subTuples = _tuples.Where(x => !x.ValueSet && x.IsValid()).ToList();

        while (subTuples.Count > 0)
        {
            var baseTuple = subTuples.First();

            var dimensionKeys = subTuples.First().AllEntities.Keys.ToList().ToList();
            var filterKeys = new List<string>();

            // The base tuple matches its own hash and shares each element with itself, so it stays
            // in every narrowed set and each outer pass removes at least one tuple.
            List<AITuple> matchedSubTuples = subTuples.Where(x => x.DimensionHash == baseTuple.DimensionHash).ToList();
            // Moves dimensions to filters until two remain. Each pass picks the key whose base
            // element is shared by the most tuples, with the first key winning ties, and narrows
            // the set to those tuples. For example, take keys A, B, C and D over 10 tuples. If all
            // 10 share A, A becomes a filter at once. If 6 then share C and 4 share D, C is
            // filtered, and B and D stay as rows and columns.
            while (dimensionKeys.Count > 2)
            {
                var nextSetKey = "";
                int nextCount = 0;
                List<AITuple> nextSet = new List<AITuple>();
                foreach (var groupKey in dimensionKeys)
                {
                    var thisDimensionsElementKey = baseTuple.GetSpecificCoordinateItemKey(groupKey);
                    var sharingTuples = matchedSubTuples.Where(x => x.GetSpecificCoordinateItemKey(groupKey) == thisDimensionsElementKey).ToList();
                    if (sharingTuples.Count > nextCount)
                    {
                        nextSetKey = groupKey;
                        nextCount = sharingTuples.Count;
                        nextSet = sharingTuples;
                    }
                    // Every tuple shares this element, so no later key can have a larger count.
                    if (sharingTuples.Count == matchedSubTuples.Count)
                    {
                        break;
                    }
                }
                filterKeys.Add(nextSetKey);
                dimensionKeys.Remove(nextSetKey);
                matchedSubTuples = nextSet;
            }

            // Reached when the base tuple had fewer than two dimensions.
            if (dimensionKeys.Count != 2)
            {
                throw new Exception("Unable to find a rows and cols axis");
            }


            var rowsKey = dimensionKeys[0];
            var colsKey = dimensionKeys[1];

            var report = new AIReport(metadata);

            // Each distinct column coordinate becomes a single-tier column; rows below are built
            // the same way.
            foreach (var coordinate in matchedSubTuples.Select(x => x.GetCoordinate(colsKey)).DistinctBy(x => x.Key).ToList())
            {

                var col = new AITier(coordinate.Type, coordinate.EntityId);
                col.AddElement(coordinate.Element);
                report.AddCol(new List<AITier>() { col });
            }

            foreach (var coordinate in matchedSubTuples.Select(x => x.GetCoordinate(rowsKey)).DistinctBy(x => x.Key).ToList())
            {

                var row = new AITier(coordinate.Type, coordinate.EntityId);
                row.AddElement(coordinate.Element);
                report.AddRow(new List<AITier>() { row });
            }

            // Filter elements come from the base tuple, and every remaining tuple matches it on
            // those keys.
            var filters = filterKeys.Select(x => baseTuple.GetCoordinate(x)).ToList();
            if (filters.Count > 0)
            {
                foreach (var coordinate in filters)
                {
                    var filter = new AITier(coordinate.Type, coordinate.EntityId);
                    filter.AddElement(coordinate.Element);
                    report.AddFilter(new List<AITier>() { filter });
                }
            }
            reports.Add(report);

            subTuples = subTuples.Except(matchedSubTuples).ToList();
        }

        return reports;
    }

    public int GetProjectedHits(List<AIVector> requestVectors)
    {
        // Counts each request vector whose key is known, duplicates included.
        return requestVectors.Sum(x => _tupleLookup.ContainsKey(x.Key) ? 1 : 0);
    }

    public int DistributeReportResponse(List<AIVector> requestVectors, List<AIVector> responseVectors)
    {
        // Every requested tuple is first marked inaccessible, then those the response returns are
        // overwritten with values, so the rest stay inaccessible. The result counts the response
        // vectors that matched at least one tuple.
        foreach (var vector in requestVectors)
        {
            SetValue(vector, true);
        }
        var count = 0;
        foreach (var vector in responseVectors)
        {
            count += SetValue(vector, false);
        }
        return count;
    }

    public void DistributeReportResponseError(List<AIVector> requestVectors, Exception ex)
    {
        foreach (var vector in requestVectors)
        {
            if (_tupleLookup.ContainsKey(vector.Key))
            {
                foreach (var tuple in _tupleLookup[vector.Key].ToList())
                {
                    tuple.SetError(ex);
                }
            }
        }
    }

    public int SetValue(AIVector vector, bool setIsInaccessible)
    {
        if (!_tupleLookup.ContainsKey(vector.Key))
        {
            return 0;
        }

        var tuples = _tupleLookup[vector.Key].ToList();
        foreach (var tuple in tuples)
        {
            if (setIsInaccessible)
            {
                tuple.SetInaccessible();
            }
            else
            {
                tuple.SetValue(vector.Value, vector.IsBlank);
            }
        }

        // A key's list is created only when a tuple is added, so a known key always yields 1.
        return tuples.Any() ? 1 : 0;
    }

    public List<int> GetValueRows()
    {
        List<int> rows = new List<int>();
        // Rows without any valid tuple appear in neither this result nor the zero-row result.
        var tupleGroupings = _tuples.Where(x => x.IsValid()).GroupBy(x => x.Row);
        foreach (var g in tupleGroupings)
        {
            if (g.Any(x => x.HasData))
            {
                rows.Add(g.Key);
            }
        }

        return rows;
    }

    public List<int> GetValueCols()
    {
        List<int> cols = new List<int>();
        var tupleGroupings = _tuples.Where(x => x.IsValid()).GroupBy(x => x.Column);
        foreach (var g in tupleGroupings)
        {
            if (g.Any(x => x.HasData))
            {
                cols.Add(g.Key);
            }
        }

        return cols;
    }

    public List<int> GetZeroRows()
    {
        List<int> rows = new List<int>();
        var tupleGroupings = _tuples.Where(x => x.IsValid()).GroupBy(x => x.Row);
        foreach (var g in tupleGroupings)
        {
            // A row is listed only when every valid tuple in it is zero-suppressed.
            if (g.All(x => x.IsZeroSuppressed))
            {
                rows.Add(g.First().Row);
            }
        }

        return rows;
    }

    public List<int> GetZeroCols()
    {
        List<int> cols = new List<int>();
        var tupleGroupings = _tuples.Where(x => x.IsValid()).GroupBy(x => x.Column);
        foreach (var g in tupleGroupings)
        {
            if (g.All(x => x.IsZeroSuppressed))
            {
                cols.Add(g.First().Column);
            }
        }

        return cols;
    }
}
