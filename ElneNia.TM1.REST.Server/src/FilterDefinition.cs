/*
 * One filter entry pairing a QueryFilterOption with two expression strings; FilterDefinitions
 * creates these and keeps them in order.
 */
using ElneNia.TM1.REST.Server.Classes;

namespace ElneNia.TM1.REST.Server
{
    public class FilterDefinition
    {
        public QueryFilterOption FilterOption { get; set; }
        public string FilterExpression1 { get; set; }
        public string FilterExpression2 { get; set; }
    }

}
