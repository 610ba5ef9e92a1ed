/*
 * Holds copies of a dimension id list and a member id list together with a value. The key is the
 * member ids sorted and joined with pipes, so [7,3] and [3,7] both give "3|7"; dimensions play no
 * part in the key.
 */
using System.Collections.Generic;
using System.Linq;
using ElneNia.Utils.Static.LinqExtensions.Net6;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Datasource.Calculation.CalcService;

public class AnaplanTuple
{
    public AnaplanTuple(List<long> dimensions, List<long> members, object value)
    {
        Dimensions = dimensions.ToList();
        Members = members.ToList();
        this.Key = MakeTupleKey(members);
        Value = value;
    }

    public List<long> Dimensions { get; }
    public List<long> Members { get; }
    public string Key { get; }
    public object Value { get; set; }

    public static string MakeTupleKey(List<long> ids) => ids
        .OrderBy(x => x).ToDelimitedList("|");
}
