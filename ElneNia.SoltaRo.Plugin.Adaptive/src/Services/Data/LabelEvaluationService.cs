using ElneNia.SoltaRo.Plugin.Adaptive.Services.API;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Request;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Extensions;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.Data;

/// <summary>
/// Resolves report label text from metadata, the report date, rounding and a refresh timestamp
/// captured once per instance.
/// </summary>
internal class LabelEvaluationService
{
    // This is the refreshDate for the dialog. Note that it's used as a surrogate to be simular to the source control.
    public DateTime RefreshDateTime { get; } = DateTime.Now;

    private readonly AdaptiveMetadata _metadata;
    private readonly DateTime? _reportDate;
    private readonly int _roundTo;

    public LabelEvaluationService(AdaptiveMetadata metadata, DateTime? reportDate, int roundTo)
    {
        _metadata = metadata;
        _reportDate = reportDate;
        _roundTo = roundTo;
    }

    /// <summary>
    /// Returns an empty string for label types other than ReportDimension and Fixed, and for fixed
    /// ids with no text.
    /// </summary>
    public string Evaluate(LabelDefinition labelDefinition, List<Element> allElements)
    {
        if (labelDefinition.Type == LabelDefinition.LabelTypeEnum.ReportDimension)
        {
            var elementNames = new List<string>();
            // Names are joined in the order of allElements, so a dimension matched by several
            // elements yields a comma list such as "North, South".
            foreach (var element in allElements.Where(x => x.MatchesDimension(labelDefinition)).ToList())
            {
                // Uncategorized elements need a separate metadata lookup to obtain their name.
                if (element.IsUncategorized)
                {
                    //This is an unknown, but we needed to get the name of the element
                    var name = _metadata.GetElementNameUncategorized(labelDefinition.EntityType,
                                    labelDefinition.EntityId, element.Id, labelDefinition.Id);

                    elementNames.Add(name);
                }
                else
                {
                    var name = _metadata.GetElementName(labelDefinition.EntityType, labelDefinition.EntityId,
                                            element.Id, labelDefinition.Id);

                    elementNames.Add(name);
                }
            }

            return string.Join(", ", elementNames);
        }
        else if (labelDefinition.Type == LabelDefinition.LabelTypeEnum.Fixed)
        {
            // Ids 0 and 2 both give the refresh date, and 1 and 3 the refresh time, so every label
            // in one run shows the same instant.
            if (labelDefinition.Id == 0)
            {
                return RefreshDateTime.ToShortDateString();
            }

            if (labelDefinition.Id == 1)
            {
                return RefreshDateTime.ToShortTimeString();
            }

            if (labelDefinition.Id == 2)
            {
                return RefreshDateTime.ToShortDateString();
            }

            if (labelDefinition.Id == 3)
            {
                return RefreshDateTime.ToShortTimeString();
            }

            if (labelDefinition.Id == 4)
            {
                // With no report date, this label and the cover dates below print as empty.
                return _reportDate?.ToShortDateString() ?? "";
            }

            // Ids 5 to 10 have empty bodies and fall through to the empty string.
            if (labelDefinition.Id == 5) { } // REPORT DOC NAME (Used to only be populated for myControl, because Adaptive set this for us)
            if (labelDefinition.Id == 6) { } // REPORT NAME (Used to only be populated for myControl, because Adaptive set this for us)
            if (labelDefinition.Id == 7) { } // VERSION (Used to only be populated for myControl)
            if (labelDefinition.Id == 8) { } // CREATED
            if (labelDefinition.Id == 9) { } // CREATED BY
            if (labelDefinition.Id == 10) { } // CREATED BY (Used to only be populated for myControl)

            if (labelDefinition.Id == 11) // REPORT COVER DATE (MonthDate)
            {
                // "Y" is the culture's year-month pattern, e.g. "March 2024" in en-US.
                return _reportDate?.ToString("Y") ?? "";
            }

            if (labelDefinition.Id == 12) // REPORT COVER DATE (Long)
            {
                return _reportDate?.ToString("MMMM dd, yyyy") ?? "";
            }

            if (labelDefinition.Id == 13)
            {
                // A rounding value outside these cases leaves the caption empty.
                if (_roundTo == (int)SheetSpec.RoundToEnum.NEAREST) { return "(No Rounding)"; }
                if (_roundTo == (int)SheetSpec.RoundToEnum.CurrencyInHundreds) { return "(in Hundreds)"; }
                if (_roundTo == (int)SheetSpec.RoundToEnum.CurrencyInThousands) { return "(in Thousands)"; }
                if (_roundTo == (int)SheetSpec.RoundToEnum.CurrencyInTenThousands) { return "(in Ten Thousands)"; }
                if (_roundTo == (int)SheetSpec.RoundToEnum.CurrencyInHundredThousands) { return "(in Hundred Thousands)"; }
                if (_roundTo == (int)SheetSpec.RoundToEnum.CurrencyInMillions) { return "(in Millions)"; }
                if (_roundTo == (int)SheetSpec.RoundToEnum.CurrencyInTenMillions) { return "(in Ten Millions)"; }
                if (_roundTo == (int)SheetSpec.RoundToEnum.CurrencyInHundredMillions) { return "(in Hundred Millions)"; }
                if (_roundTo == (int)SheetSpec.RoundToEnum.CurrencyInBillions) { return "(in Billions)"; }
            }

            return "";
        }

        return "";
    }
}
