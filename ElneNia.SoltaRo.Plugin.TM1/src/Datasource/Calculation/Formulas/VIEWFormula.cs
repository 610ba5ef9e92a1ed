/*
 * Evaluates VIEW by splitting the first parameter into server, cube and ID, and joining the
 * non-empty parts with colons. For example, Server "s1", Cube "Sales" and no ID give "s1:Sales".
 */
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes;
using System.Linq;
using System.Collections.Generic;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using ElneNia.SoltaRo.Plugin.TM1.Services.Utils;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas
{
    internal class VIEWFormula : TM1FormulaRequest
    {
        public override string FormulaNames => "VIEW";
        public string Server { get; set; }
        public string Cube { get; set; }
        public string ViewID { get; set; }
        public List<object> Args { get; set; }

        public override void Evaluate()
        {
            var list = new List<string>(3);

            if (!string.IsNullOrEmpty(Server))
            {
                list.Add(Server);
            }
            if (!string.IsNullOrEmpty(Cube))
            {
                list.Add(Cube);
            }
            if (!string.IsNullOrEmpty(ViewID))
            {
                list.Add(ViewID);
            }

            // With nothing parsed the list is empty and the result is an empty string.
            var value = string.Join(":", list) ?? "";

            SetValue(value);
        }

        public override void ParseParameters(List<object> parameters)
        {
            // With fewer than three parameters a warning is issued and parsing ends. Server, Cube
            // and ViewID then stay unset, so Evaluate yields an empty string.
            if (CheckForTooFewParametersAndIssueWarning(3, parameters.Count))
            {
                return;
            }

            if (parameters.Count == 0)
            {
                AddWarningAndStopEvaluation(new MissingParametersException($"{nameof(Server)}:{nameof(Cube)}"));
                return;
            }

            if (CheckForMissingParamAndIssueWarningAndStopEvaluation($"{nameof(Server)}:{nameof(Cube)}", parameters[0]))
            {
                return;
            }

            // A null first parameter becomes an empty string before the Excel error check and the
            // split.
            string sTemp = parameters[0]?.ToString() ?? "";

            CheckForExcelErrorAndThrowException($"{nameof(Server)}:{nameof(Cube)}", sTemp);

            var item = Tm1FormulaUtils.ParseServerItem(sTemp);

            Server = item.Server;
            Cube = item.Item;
            ViewID = item.ID;

            // Keeps the remaining parameters as raw objects; Evaluate does not read them.
            Args = parameters.Skip(1).ToList(); //From element on...
        }
    }
}
