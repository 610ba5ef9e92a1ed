/*
 * Evaluates DTYPE by returning a type code. When the dimension name carries the
 * "}ElementAttributes_" prefix, the prefix is stripped to find the underlying dimension. The
 * Element argument is then treated as an attribute name and the result is "AA", "AN" or "AS" for
 * alias, numeric or string attributes. For any other dimension the element is resolved and the
 * result is "C", "N" or "S" for consolidated, numeric or string elements. A type outside these
 * sets an error. In the attribute branch, an InvalidAttributeException becomes a warning while
 * other exceptions become errors.
 */
using System.Linq;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Extensions;
using System.Collections.Generic;
using Microsoft.Extensions.Logging.Abstractions;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.CalcService.Exceptions;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Models;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.TM1.Plugin;
using ElneNia.SoltaRo.Plugin.TM1.Services;
using ElneNia.SoltaRo.Plugin.TM1.Services.API;
using ElneNia.SoltaRo.Plugin.TM1.Services.TupleQuery;
using ElneNia.SoltaRo.Plugin.TM1.Services.Utils;
using ElneNia.TM1.REST.Server;

// ReSharper disable once CheckNamespace
namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas
{
    class DTYPEFormula : ServerDimensionElementFormula
    {

        public override string FormulaNames => "DTYPE";

        public DTYPEFormula()
        {
            DefaultValue = string.Empty;
        }

        public override void Evaluate()
        {
            var TM1Provider = GetServerForFormula();

            var dimName = Dimension;

            // 19 is the length of "}ElementAttributes_", and Length > 19 requires at least one
            // character after it. The comparison uses TM1Equals rather than plain string equality.
            // For example, "}ElementAttributes_Region" becomes "Region", while the bare prefix
            // falls through to the element branch.
            if (dimName.Length > 19 && Tm1FormulaUtils.TM1Equals("}ElementAttributes_", dimName.Substring(0,19)))
            {
                dimName = dimName.Substring(19);

                // The stripped name, not the full control dimension name, is checked for
                // existence.
                if (!CheckDimensionExistsAndIssueWarningAndStopEvaluation(TM1Provider, dimName))
                    return;

                try
                {
                    // Element holds an attribute name in this branch, looked up against the
                    // underlying dimension.
                    var attDef = TM1Provider.GetElementAttributeDefinitions(dimName, Element);

                    switch (attDef?.Type)
                    {
                        case AttributeType.Alias:
                            SetValue("AA");
                            break;

                        case AttributeType.Numeric:
                            SetValue("AN");
                            break;

                        case AttributeType.String:
                            SetValue("AS");
                            break;

                        default:
                            SetError(new System.Exception($"Unknown type '{attDef.Type}'"));
                            break;
                    }
                }
                catch (InvalidAttributeException e)
                {
                    // An unknown attribute is reported as a warning that stops evaluation rather
                    // than as a formula error.
                    AddWarningAndStopEvaluation(e);
                }
                catch (System.Exception e)
                {
                    // Any other failure in the attribute lookup or switch is recorded as the
                    // formula's error.
                    SetError(e);
                }
            }
            else
            {
                if (!CheckDimensionExistsAndIssueWarningAndStopEvaluation(TM1Provider, dimName))
                    return;

                Element element;
                // Here Element is an element name; a missing element warns and stops before the
                // type switch.
                if (!CheckElementExistsAndIssueWarningAndStopEvaluation(TM1Provider, dimName, Element,out element))
                    return;

                switch (element?.Type)
                {
                    case ElementType.Consolidated:
                        SetValue("C");
                        break;

                    case ElementType.Numeric:
                        SetValue("N");
                        break;

                    case ElementType.String:
                        SetValue("S");
                        break;

                    default:
                        SetError(new System.Exception($"Unknown type '{element?.Type}'"));
                        break;
                }
            }
        }

        public override void ParseParameters(List<object> parameters)
        {
            CheckForTooManyParametersAndThrowException(2, parameters.Count);

            if (CheckForTooFewParametersAndIssueWarningAndStopEvaluation(2, parameters.Count))
                return;

            base.ParseParameters(parameters);
        }
    }
}
