/*
 * Parses six spreadsheet parameters into a version, a sheet name, an import key column and value,
 * and an input column and value, and rejects any that are reported missing. `Evaluate` does
 * nothing, so the formula gets its value only when `Process` runs. `Process` sends those values as
 * a single-row update through `IAdaptiveAPI.UploadModelDataUpdate`. On success it sets an empty
 * value, and any exception becomes the formula's error.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Request;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model;
using ElneNia.SoltaRo.Plugin.Common.Utils;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Calculation.Formulas;

public class AIMODELEDINPUTFormula : FormulaRequest
{
    public override string FormulaNames => "AIMODELEDINPUT";
    public string Version { get; set; } = null!;
    public string AdaptiveSheetName { get; set; } = null!;
    public string InputValueName { get; set; } = null!;
    public string InputValue { get; set; } = null!;

    public string ImportKeyName { get; set; } = null!;

    public string ImportKeyValue { get; set; } = null!;

    public AIMODELEDINPUTFormula()
    {
        IsInputFormula = true;
    }

    public override void ParseParameters(List<object> parameters)
    {
        // Only a lower bound is enforced, so parameters after the sixth are ignored.
        if (parameters.Count < 6)
            throw new TooFewParametersException(6);
        // A null parameter yields null through `?.`, which the missing-parameter checks below are
        // then given.
        Version = parameters[0]?.ToString()!;
        AdaptiveSheetName = parameters[1]?.ToString()!;
        ImportKeyName = parameters[2]?.ToString()!;
        ImportKeyValue = parameters[3]?.ToString()!;
        InputValueName = parameters[4]?.ToString()!;
        InputValue = parameters[5]?.ToString()!;

        CheckForMissingParamAndThrowException(nameof(Version), Version);
        CheckForMissingParamAndThrowException(nameof(AdaptiveSheetName), AdaptiveSheetName);
        CheckForMissingParamAndThrowException(nameof(ImportKeyName), ImportKeyName);
        CheckForMissingParamAndThrowException(nameof(ImportKeyValue), ImportKeyValue);
        CheckForMissingParamAndThrowException(nameof(InputValueName), InputValueName);
        CheckForMissingParamAndThrowException(nameof(InputValue), InputValue);
    }

    public override void Evaluate()
    {
    }

    public async Task Process(IAdaptiveAPI adaptiveApi, CancellationToken cancellationToken)
    {
        // An error already set, for example during parsing, skips the upload entirely.
        if (IsError) return;
        try
        {
            // Header and row are built in the same order, key column first, so each column name
            // lines up with its value: [ImportKeyName, InputValueName] over [ImportKeyValue,
            // InputValue].
            var keyNames = new List<string>() { ImportKeyName, InputValueName };
            var values = new List<List<string>>() { new List<string>() { ImportKeyValue, InputValue } };
            // The key column name goes both as its own argument and as the first header.
            await adaptiveApi.UploadModelDataUpdate(Version, AdaptiveSheetName, ImportKeyName, keyNames, values, cancellationToken);
            SetValue(string.Empty);
        }
        catch (Exception e)
        {
            // Exceptions are stored on the formula rather than rethrown, so the caller sees them
            // as an error value.
            SetError(e);
        }
    }
}
