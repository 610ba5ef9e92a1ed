/*
 * Holds a dimension and element pair; FullyQualifiedElement renders it as "[Dimension].[Element]".
 */
namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.Models
{
    public class TM1RPTVIEWTITLE
    {
        public string Dimension { get; set; }
        public string Element { get; set; }

        public string FullyQualifiedElement => $"[{Dimension}].[{Element}]";
    }
}
