/*
 * Holds the element names of one result column, in a list created empty with zero capacity.
 */
using System.Collections.Generic;

namespace ElneNia.TM1.REST.Server
{
    public class ViewResultColumn
    {
        public ViewResultColumn()
        {
            ElementNames = new List<string>( 0 );
        }

        public List<string> ElementNames { get; set; }
    }
}
