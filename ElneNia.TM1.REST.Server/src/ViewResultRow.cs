/*
 * Holds the element names of one result row and its cell values keyed by int. The concurrent
 * dictionary is created with concurrency level 1 and initial capacity 0.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace ElneNia.TM1.REST.Server
{
    public class ViewResultRow
    {
        public ViewResultRow()
        {
            ElementNames = new List<string>( 0 );
            Values = new ConcurrentDictionary<int, double>( 1, 0 );
        }

        public List<string> ElementNames { get; set; }
        public ConcurrentDictionary<int, double> Values { get; set; }
    }
}
