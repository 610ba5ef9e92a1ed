/*
 * Produces a cell's label from the row and column axis elements and filter elements it is built
 * with; the constructor only stores these references.
 */
namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.Data;

using AocReport.Model;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata;
using System;
using System.Collections.Generic;

internal partial class CellMetadataService
{
    private readonly LabelEvaluationService _labelEvaluationService;
    private readonly List<AxisElement> _metadataRows;
    private readonly List<AxisElement> _metadataCols;
    private readonly List<Element> _filters;

    public CellMetadataService(LabelEvaluationService labelEvaluationService, List<AxisElement> metadataRows, List<AxisElement> metadataCols, List<Element> filters)
    {
        _labelEvaluationService = labelEvaluationService;
        _metadataRows = metadataRows;
        _metadataCols = metadataCols;
        _filters = filters;
    }

    public string GetCellLabel(DateTime reportDate, StratumMapService stratumMapService, int row, int col, Label label)
    {
        // The elements resolved for the given row and column are handed to the label, which
        // evaluates itself through the label evaluation service.
        List<Element> cellElements = GetCellMetadata(reportDate, stratumMapService, row, col);
        return label.Evaluate(_labelEvaluationService, cellElements);
    }
}
