/*
 * Turns each parsed ANAPLANINPUT formula into an InputTupleLog row and appends it to InputTuples.
 * For a formula with a tuple, SetTuples gets the module's dimensions (line items included) from
 * the data provider, puts the tuple's members in that order, and resolves ids to names through the
 * module provider. tupleParts then hold the joined id lists plus one entry per dimension, keyed by
 * dimension id and by dimension name, while infoParts hold workspace, model and module. A formula
 * without a tuple still gets a row, with both dictionaries empty.
 */
using System.Collections.Generic;
using System.Linq;
using ElneNia.SoltaRo.Plugin.Anaplan.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Anaplan.Services.Data;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;
using ElneNia.Utils.Static.LinqExtensions.Net6;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Datasource.Calculation.CalcService;

public class AdaptiveInputTupleTable 
{
    /// <summary>
    /// Adds one log entry per formula, in list order; InputTuples is not cleared here, so repeated
    /// calls accumulate entries.
    /// </summary>
    internal void SetTuples(List<ANAPLANINPUTFormula> formulas,
        IAnaplanDataProvider dataProvider)
    {
        foreach (var formula in formulas)
        {
            var tuple = formula.InputTuple;
                    
            Dictionary<string,string> infoParts = new();
            Dictionary<string, string> tupleParts = new();

            // InputTuple is set only when ParseParameters ran in write-back mode, so outside that
            // mode this block is skipped.
            if (tuple is not null)
            {
                var moduleProvider = dataProvider.GetModuleDataProvider(tuple.WorkspaceId, tuple.ModelId, tuple.ModuleId);
                var dimensions = moduleProvider.GetDimensionListIncludingLineItems();
                var members = tuple.GetMembersInDimensionOrder(dimensions);

                var dimensionNames = dimensions.Select(x => moduleProvider.GetDimensionName(x)).ToList();
                // Each member name is looked up against the dimension at the same index, which
                // relies on members being returned in dimension order.
                var memberNames = members.Select((x, idx) => moduleProvider.GetMemberName(dimensions[idx], x)).ToList();
                
                tupleParts["DimIds"] = dimensions.ToDelimitedList(", ");
                tupleParts["MemberIds"] = members.ToDelimitedList(", ");
                
                if (dimensions.Count == members.Count)
                { 
                    var memberIdsByDimIds = Enumerable.Range(0, dimensions.Count).ToDictionary(
                                idx => dimensions[idx].ToString(),
                                idx => members[idx].ToString());
                    
                    foreach (var item in memberIdsByDimIds)
                    {
                        tupleParts[item.Key] = item.Value;
                    }
                }
                
                if(dimensionNames.Count == memberNames.Count)
                {
                    // Name entries are written after the id entries, so a dimension name equal to
                    // an id key replaces that entry; ToDictionary throws if two dimensions share a
                    // name.
                    var membersByDimNames = Enumerable.Range(0, dimensionNames.Count).ToDictionary(
                                idx => dimensionNames[idx],
                                idx => memberNames[idx]);

                    foreach (var item in membersByDimNames)
                    {
                        tupleParts[item.Key] = item.Value;
                    }    
                    
                }

                
                infoParts = new Dictionary<string, string>{
                    {"Workspace", tuple.WorkspaceId},
                    {"ModelId", tuple.ModelId},
                    {"ModuleId", tuple.ModuleId.ToString()}
                };
            }
            
            // Row and column are logged one higher than Location's indices, e.g. RowNumber 4 is
            // logged as Row 5.
            InputTuples.Add(new InputTupleLog
            {
                File = "",
                Sheet = formula.Location.SheetName,
                Row = formula.Location.RowNumber + 1,
                Column = formula.Location.ColNumber + 1,
                TrackingId = "",
                Status = formula.IsSuccess ? "Success" : "Error",
                ErrorMessage = formula.Exception?.Message,
                Value = formula.InputValue?.ToString(),
                InfoParts = infoParts,
                TupleParts = tupleParts,
            });
        }
    }

    public List<IInputTupleLog> InputTuples { get; set; } = new();
}
