/*
 * Parses a TM1RPTVIEW formula into its server, cube, view ID, zero-suppression flag, title members
 * and format ranges, and evaluates to the ViewID text unchanged. ParseParameters must run before
 * the data range name or the format ranges are used. UpdateParameters re-reads the two format
 * ranges from the current parameter references.
 */
using Aspose.Cells;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Diagnostics;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Extensions;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.Models;
using ElneNia.SoltaRo.Plugin.TM1.Services.Metadata.Model;
using ElneNia.SoltaRo.Plugin.TM1.Services.Utils;
using ElneNia.SoltaRo.Plugin.TM1.TM1Plugin.Diagnostics;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas;
public class TM1RPTVIEWFormula : TM1FormulaRequest, IUpdateParametersFormula
{
    public override string FormulaNames { get { return "TM1RPTVIEW"; } }
    public List<TM1RPTVIEWTITLE> Titles { get; set; } = new();

    public string? Server { get; set; }
    public string? Cube { get; set; }
    public string? ViewID { get; set; }
    
    public string? ID {get;set;}
    public bool ZeroSuppression { get; set; }
    
    /// <summary>
    /// Example: sheet Sheet1 with ID 3 gives Sheet1!TM1RPTDATARNG3.
    /// </summary>
    public string DataNamedRange => Location.SheetName + "!TM1RPTDATARNG" + ID;
    public ReferredArea? FormatRange {get; set;}
    public ReferredArea? FormatIDRange { get; set; }
    public bool HasData { get; set; }
    public override void Evaluate()
    {
        SetValue(ViewID);
    }

    public override void ParseParameters(List<object> parameters)
    {
        // get the server and cube
        ViewID = parameters[0]?.ToString();

        CheckValidStrings(nameof(ViewID), ViewID);

        // ViewID must have at least three colon-separated parts, server:cube:id. Parts after the
        // third are ignored, so a:b:c:d yields ID c.
        var parts = ViewID!.Split(':');
        if (parts.Length < 3)
        {
            throw new ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions.MissingParametersException("ViewID");
        }

        Server = parts[0];
        Cube = parts[1];
        ID = parts[2];

        CheckValidStrings(nameof(Server), Server);
        CheckValidStrings(nameof(Cube), Cube);
        CheckValidStrings(nameof(ID), ID);

        ZeroSuppression = ParseBool(parameters[1]);

        foreach (var param in parameters.Skip(2))
        {
            var str = param?.ToString() ?? "";

            // From the third argument on, each argument starting with [ is parsed as an MDX unique
            // name, except the [Begin Format Range] marker. Those that parse become titles in
            // argument order; the rest are skipped.
            if ( str != "[Begin Format Range]" && str.StartsWith("["))
            {
                var tupleMember = TM1MetadataUtils.GetTupleMemberFromMdxUniqueName(str);
                if (tupleMember != null)
                {
                    var dimName = tupleMember.DimensionName;
                    var elemName = tupleMember.ElementName;
                    Titles.Add(new TM1RPTVIEWTITLE() { Dimension = dimName, Element = elemName });
                }
            }
        }

        //note to self: this formula is merged with TM1RPTATTImp formula during parsing
        FormatRange = ParameterObjects![ParameterObjects.Count-2] as ReferredArea;
        // The format range is the second-to-last parameter reference and the format ID range is
        // the last. Either is null if its reference is not a ReferredArea.
        FormatIDRange = ParameterObjects!.Last() as ReferredArea;

        var dataRange = Location!.GetDataRange(DataNamedRange); //wudn't be null
    }
    
    public void UpdateParameters(List<object> parameters)
    {
        //retrieve again after insert column/row of entire header
        //will not be null
        FormatRange = ParameterObjects![ParameterObjects.Count-2] as ReferredArea;
        FormatIDRange = ParameterObjects!.Last() as ReferredArea;
    }
}
