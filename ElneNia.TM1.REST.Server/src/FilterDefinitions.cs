/*
 * Collects filter entries in the order they are added, with a single logical operator that is And
 * unless set. Entries come in only through AddFilter, which rejects blank expressions, and leave
 * by position through RemoveFilter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElneNia.TM1.REST.Server.Classes;

namespace ElneNia.TM1.REST.Server
{
    public class FilterDefinitions
    {
        public QueryLogicalOperator Operator { get; set; }
        /// <summary>
        /// Each read copies the list, so a snapshot a caller holds does not change with later
        /// AddFilter or RemoveFilter calls.
        /// </summary>
        public IReadOnlyList<FilterDefinition> Filters => _filters.ToList();

        private readonly List<FilterDefinition> _filters;

        public FilterDefinitions()
        {
            _filters = new List<FilterDefinition>();
            Operator = QueryLogicalOperator.And;
        }

        public void AddFilter(
            QueryFilterOption filterOption,
            string filterExpression1,
            string filterExpression2)
        {
            // Both expressions are required: null, empty or whitespace-only text in either one
            // throws before anything is added.
            if (string.IsNullOrWhiteSpace(filterExpression1) 
                || string.IsNullOrWhiteSpace(filterExpression2))
            {
                throw new ArgumentNullException(
                    nameof(filterExpression1),
                    "The filter expressions cannot be empty.");
            }
            _filters.Add(new FilterDefinition
            {
                FilterOption = filterOption,
                FilterExpression1 = filterExpression1,
                FilterExpression2 = filterExpression2
            });
        }

        public void RemoveFilter(int index)
        {
            // The index must lie in 0..Count-1 of Filters, or List.RemoveAt throws
            // ArgumentOutOfRangeException; later entries shift down by one.
            _filters.RemoveAt(index);
        }
    }
}
