/*
 * Evaluates a DBRA formula by returning an attribute value of one element in a server dimension.
 * ParseParameters reads three arguments in order: a "server:dimension" item that
 * Tm1FormulaUtils.ParseServerItem splits into Server and Dimension, an element name, and an
 * attribute name. At each step, an Excel error or a missing value raises a warning and stops
 * evaluation. Evaluate uses the provider from GetServerForFormula to check the dimension, then the
 * element, then the attribute definition. It then sets the element's stored attribute value, or a
 * typed blank when the element has none.
 */
using ElneNia.SoltaRo.Plugin.TM1.Services.TupleQuery;
using System;
using System.Collections.Generic;
using System.Linq;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.Models;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Models;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Extensions;
using ElneNia.SoltaRo.Plugin.TM1.Plugin;
using ElneNia.SoltaRo.Plugin.TM1.Services;
using ElneNia.SoltaRo.Plugin.TM1.Services.API;
using ElneNia.SoltaRo.Plugin.TM1.Services.Utils;
using ElneNia.TM1.REST.Server;

// ReSharper disable once CheckNamespace
namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas
{
    class DBRAFormula : TM1FormulaRequest, IHaveServer
    {
        public override string FormulaNames => "DBRA";
        public string Dimension { get; set; }
        public string Server { get; set; }
        public string Element { get; set; }
        public string Attribute { get; set; }

        public DBRAFormula()
        {
            DefaultValue = string.Empty;
        }

        public override void Evaluate()
        {
            var TM1Provider = GetServerForFormula();

            if (!CheckDimensionExistsAndIssueWarningAndStopEvaluation(TM1Provider, Dimension))
                return;

            Element element;

            if (!CheckElementExistsAndIssueWarningAndStopEvaluation(TM1Provider, Dimension, Element, out element))
                return;

            AttributeDefinition attributeDefinition;

            if (!CheckElementAttributeExistsAndIssueWarningAndStopEvaluation(TM1Provider, Dimension, Attribute, out attributeDefinition))
                return;

            // Fallback for an element with no stored value: a numeric attribute yields a boxed 0
            // so the cell shows a number, any other type yields empty text.
            var returnValue = attributeDefinition.Type == AttributeType.Numeric ? (object) 0 : string.Empty;
            // The null-conditional with "?? false" treats a null AttributeValues dictionary the
            // same as a missing key, so both fall back to returnValue instead of throwing.
            var value = element.AttributeValues?.ContainsKey(Attribute) ?? false ? element.AttributeValues[Attribute] : returnValue;
            SetValue(value);
        }

        public override void ParseParameters(List<object> parameters)
        {
            // More than three arguments throws, while too few only warns and stops; the throwing
            // check runs first so an oversized call never reaches the warning path.
            CheckForTooManyParametersAndThrowException(3, parameters.Count);

            if (CheckForTooFewParametersAndIssueWarningAndStopEvaluation(3, parameters.Count))
                return;

            if (parameters.Count >= 1)
            {
                var value = parameters[0]?.ToString();
                var serverItem = Tm1FormulaUtils.ParseServerItem(value);

                // The raw text is checked for an Excel error before the parsed server and item are
                // stored, so an error value never lands in Server or Dimension.
                if (CheckForExcelErrorAndIssueWarningAndStopEvaluation("Server:Dimension", value))
                    return;

                Server = serverItem.Server;
                Dimension = serverItem.Item;

                // The checks short-circuit in order (whole item, then server part, then dimension
                // part), so only the first missing piece is reported.
                if (CheckForMissingParamAndIssueWarningAndStopEvaluation("Server:Dimension", value)
                    || CheckForMissingParamAndIssueWarningAndStopEvaluation("Server", Server)
                    || CheckForMissingParamAndIssueWarningAndStopEvaluation("Dimension", Dimension))
                    return;
            }

            var element = parameters[1]?.ToString();

            if (CheckForExcelErrorAndIssueWarningAndStopEvaluation("Element", element))
                return;

            Element = element;

            CheckForMissingParamAndIssueWarningAndStopEvaluation("Element", Element);

            // IsNumber tests the raw argument rather than its text, so a numeric cell such as 5 is
            // refused with a warning even though its string form was already stored in Element.
            if (IsNumber(parameters[1]))
            {
                AddWarningAndStopEvaluation($"Cannot retrieve an attribute value using a numeric element parameter: {parameters[1]}.");
                return;
            }

            var attribute = parameters[2]?.ToString();

            // The attribute argument goes through the same Excel-error and missing-value checks as
            // the element before Evaluate relies on it.
            if (CheckForExcelErrorAndIssueWarningAndStopEvaluation("Attribute", attribute))
                return;

            Attribute = parameters[2]?.ToString();

            CheckForMissingParamAndIssueWarningAndStopEvaluation("Attribute", Attribute);
        }
    }
}
