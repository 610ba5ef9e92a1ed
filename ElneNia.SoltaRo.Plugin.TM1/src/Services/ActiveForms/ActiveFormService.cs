/*
 * Fills TM1 Active Form blocks in an Aspose.Cells workbook and then formats them. Forms are
 * registered through AddActiveForm, which rejects any form without report rows. Execute queries
 * each form's layout MDX on its TM1 server, gives every report-row formula its value, display
 * infos and member unique names, and resizes the sheet block to one row per returned tuple. While
 * doing so it queues indentation and drill-indicator entries on the form, which PostProcessing
 * later applies along with format-ID row styles and hidden repeating labels, so Execute has to run
 * first. A failure is caught per form and recorded on the view and its report rows, so the
 * remaining forms still run.
 */
using Aspose.Cells;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.TM1.Plugin;
using ElneNia.SoltaRo.Plugin.TM1.Services.API;
using ElneNia.SoltaRo.Plugin.TM1.Services.Metadata.Model;
using ElneNia.SoltaRo.Plugin.TM1.Services.Utils;
using ElneNia.SoltaRo.BusinessLayer.Utils;
using ElneNia.TM1.REST.Server;
using Range = Aspose.Cells.Range;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.ActiveForms;

public class ActiveFormService
{
    /// <summary>
    /// Hands out one provider per server name; both Execute and PostProcessing look up the provider
    /// for the view's server.
    /// </summary>
    private readonly TM1ServiceProviderRw _tm1ServiceProvider;
    /// <summary>
    /// Checked once per form at the start of each Execute iteration; PostProcessing does not check
    /// it.
    /// </summary>
    private readonly CancellationToken _cancellationToken;
    private readonly ILogger _logger;

    /// <summary>
    /// Execute walks this list by descending RowNumber, while PostProcessing walks it in insertion
    /// order.
    /// </summary>
    internal List<ActiveForm> ActiveForms = new List<ActiveForm>();

    public ActiveFormService(TM1ServiceProviderRw tm1ServiceProvider, CancellationToken cancellationToken, ILogger logger)
    {
        _tm1ServiceProvider = tm1ServiceProvider;
        _cancellationToken = cancellationToken;
        _logger = logger;
    }

    /// <summary>
    /// Working from the bottom form upward keeps the stored RowNumber of every form still waiting
    /// valid. Rows are deleted and inserted only below the current form's first row, so forms
    /// higher on the sheet do not move. The ToList call takes a snapshot, so the loop does not
    /// iterate the live list.
    /// </summary>
    public void Execute()
    {
        // Get an ordered list from descending order of the RowNumber of the ActiveForms
        foreach (var activeForm in ActiveForms.OrderByDescending(x => x.RowNumber).ToList())
        {
            // This call sits outside the try block, so if it throws, the exception leaves Execute
            // instead of being recorded as a form error.
            CancellationTokenUtils.CheckCancel(_cancellationToken);
            _logger.LogDebug($"Processing ActiveForm {activeForm.View.ID} row {activeForm.RowNumber + 1} - {LogStats()}");
            // Both variables are declared before the try so that the catch block can release a
            // cellset that was already created.
            Cellset? cellset = null;
            ITM1ProviderRw? restWrapper = null;

            try
            {
                // A form that fails structure or metadata validation throws before any cellset
                // exists, so the catch has nothing to release.
                activeForm.CheckStructureValid();

                restWrapper = _tm1ServiceProvider.GetTM1Provider(activeForm.View.Server);

                // The PA calculation-mode flag is passed to every subset lookup below, and
                // PostProcessing reads it again to decide whether repeating labels are hidden.
                var paCalcMode = restWrapper.StoredConnection.GetMetadataProperty(Datasource.Connections.TM1StoredConnection.PACalcMode, true);

                activeForm.CheckMetadataIsValid(restWrapper);

                var cubeDimensionList = restWrapper.GetCubeDimensionList(activeForm.View.Cube);

                _logger.LogDebug("Cube: " + activeForm.View.ViewID);
                _logger.LogDebug("ID: " + activeForm.View.ID);
                _logger.LogDebug("Server: " + activeForm.View.Server);
                _logger.LogDebug("Cube: " + activeForm.View.Cube);
                _logger.LogDebug($"Cube: {activeForm.View.ZeroSuppression}");

                _logger.LogDebug("Titles: " + string.Join(", ", activeForm.View.Titles.Select(x => x.FullyQualifiedElement)));
                _logger.LogDebug("DataNamedRange: " + activeForm.View.DataNamedRange);

                var mdx = activeForm.GetLayoutQuery(restWrapper, cubeDimensionList);

                _logger.LogDebug("LayoutQuery: " + mdx.Query);
                _logger.LogDebug($"TM1 Server Version: {restWrapper.ServerVersion}");

                // This check only writes warnings or errors to the log, so an empty or invalid row
                // query does not stop the cellset request that follows.
                CheckEmptyTm1RptRows(activeForm, restWrapper);

                // From here on the cellset is held on the server, and it is released either at the
                // end of the try block or in the catch block.
                cellset = restWrapper.GetCellset(activeForm.View.Cube, mdx.Query, mdx?.RollupMappings?.GetMunMappings());

                _logger.LogDebug($"Cells: {cellset.Cells.Count}");

                foreach (var axis in cellset.Axes)
                {
                    _logger.LogDebug($"Axis - Cardinality: {axis.Cardinality} - Tuples: {axis.TupleCount}");
                }

                // The flag starts as true and is cleared below when the axis is empty or a report
                // row has no matching member.
                activeForm.View.HasData = true;

                // Each tuple on axis 0 becomes one sheet row: tuple j goes to row RowNumber + j,
                // and member i of a tuple belongs to RptRows[i].
                var columnsAxis = cellset.Axes.First(x => x.Ordinal == 0);

                if (columnsAxis.Cardinality > 0 && columnsAxis.Tuples.Count > 0)
                {
                    var hasExpandAbove = false;

                    _logger.LogDebug("Set RptRow Values");
                    for (int i = 0; i < activeForm.RptRows.Count; i++)
                    {
                        var rptRowFormula = activeForm.RptRows[i];
                        // The first tuple fills the form's own template row, so its i-th member
                        // becomes the value of the i-th report-row formula.
                        var tupleMember = columnsAxis.Tuples.FirstOrDefault()?.Members.ElementAtOrDefault(i);

                        if (tupleMember != null)
                        {
                            // An alias written in the formula takes precedence over the subset's
                            // selected alias, which is only logged. An empty formula alias
                            // inherits the subset's alias.
                            if (rptRowFormula.UseSubset)
                            {
                                var subsetInfo = restWrapper.GetSubsetInfo(rptRowFormula.Dimension, rptRowFormula.Subset, paCalcMode);

                                // Subset Alias Overrides TM1RPTROW Alias
                                if (!string.IsNullOrWhiteSpace(rptRowFormula.Alias))
                                {
                                    if (!string.IsNullOrWhiteSpace(subsetInfo.SelectedAlias))
                                    {
                                        _logger.LogDebug($"Override subset '{subsetInfo.Name}' alias '{subsetInfo.SelectedAlias}' with TM1RPTROW alias: {rptRowFormula.Alias}");
                                    }
                                }
                                else
                                {
                                    rptRowFormula.Alias = subsetInfo.SelectedAlias;
                                }
                            }

                            // The alias is swapped for the attribute name the server returns. When
                            // that lookup throws or returns null, the alias is left as it was.
                            var actualAliasName = GetActualAliasNameIfAvailable(restWrapper, rptRowFormula.Dimension, rptRowFormula.Alias);

                            if (!string.IsNullOrWhiteSpace(actualAliasName))
                            {
                                rptRowFormula.Alias = actualAliasName;
                            }

                            rptRowFormula.SetValue(GetNameOrAlias(rptRowFormula.Dimension, tupleMember, rptRowFormula.Alias, mdx.RollupMappings));

                            // The predicate is true only for a tuple that has fewer than i + 1
                            // members. Reading RawDisplayInfo does not change the result.
                            if (columnsAxis.Tuples.Any(x =>
                                {
                                    var dataMember = x.Members.ElementAtOrDefault(i);

                                    if (dataMember == null)
                                    {
                                        return true;
                                    }

                                    _ = dataMember.RawDisplayInfo;
                                    return false;
                                }))
                            {
                                _logger.LogDebug("MISSING DISPLAY INFO. TM1RPTELLEV formulas will not be valid");
                            }
                            // A tuple with no member at index i contributes 0 to both display-info
                            // lists.
                            var displayInfosBelow = columnsAxis.Tuples.Select(x => x.Members.ElementAtOrDefault(i)?.RawDisplayInfo ?? 0).ToList();
                            var displayInfosAbove = columnsAxis.Tuples.Select(x => x.Members.ElementAtOrDefault(i)?.RawDisplayInfoAbove ?? 0).ToList();

                            // Holds one unique name per tuple, in tuple order, with null where a
                            // member is missing. The refinement pass below matches display infos
                            // against these names.
                            rptRowFormula.ResponseMUNs = columnsAxis.Tuples.Select(x => x.Members.ElementAtOrDefault(i)?.UniqueName).ToList() ?? [];

                            var expandAbove = IsExpandAboveForTM1RptRow(restWrapper, rptRowFormula, paCalcMode);

                            // The refinement pass is switched on only when at least one row
                            // expands above and the view uses zero suppression.
                            if (!hasExpandAbove && expandAbove)
                            {
                                if (activeForm.View.ZeroSuppression)
                                {
                                    hasExpandAbove = true;
                                }
                            }
                            _logger.LogDebug($"RptRow {rptRowFormula.Location.Address} UseSubset={rptRowFormula.UseSubset} UseMDX={rptRowFormula.UseMDX} ExpandAbove={expandAbove}");

                            rptRowFormula.DisplayInfos = expandAbove ? displayInfosAbove : displayInfosBelow;
                            _logger.LogDebug("displayInfoBelow=" + string.Join(",", displayInfosBelow));
                            _logger.LogDebug("displayInfoAbove=" + string.Join(",", displayInfosAbove));
                            _logger.LogDebug("RptRow DisplayInfo=" + string.Join(",", rptRowFormula.DisplayInfos));
                        }
                        else
                        {
                            rptRowFormula.SetValue(string.Empty);
                            activeForm.View.HasData = false;
                        }
                    }
                    // Every rows query is run as its own cellset, and all of its tuple members are
                    // pooled together. Each stored unique name is then looked up in that pool by
                    // UniqueName. For example, with ResponseMUNs [A, B] and a response holding
                    // only A whose RawDisplayInfoAbove is 5, the result is DisplayInfos [5, -1].
                    if (hasExpandAbove && activeForm.NeedsDisplayInfo)
                    {
                        _logger.LogDebug("Zero Suppression and Subset with Expand Above in use. Retrieving accurate DisplayInfoAbove Values");

                        foreach (var rowsQuery in activeForm.GetRowsAxisQueriesForDisplayInfo(restWrapper))
                        {
                            _logger.LogDebug($"RowsQuery: {rowsQuery}");
                            var rowsCellset = restWrapper.GetCellset(activeForm.View.Cube, rowsQuery.Query, mdx?.RollupMappings?.GetMunMappings());
                            var  rowsAxis = rowsCellset.Axes.First(x => x.Ordinal == 0);

                            var allResponseMembers = rowsAxis.Tuples.SelectMany(validateTuple => validateTuple.Members).ToList();

                            var rptRow = rowsQuery.RPTRow;
                            bool rowExpandAbove = IsExpandAboveForTM1RptRow(restWrapper, rptRow, paCalcMode);

                            rptRow.DisplayInfos = rowExpandAbove
                                ? rptRow.ResponseMUNs.Select(x => allResponseMembers.FirstOrDefault(y => y.UniqueName == x)?.RawDisplayInfoAbove ?? -1).ToList()
                                : rptRow.ResponseMUNs.Select(x => allResponseMembers.FirstOrDefault(y => y.UniqueName == x)?.RawDisplayInfo ?? -1).ToList();
                            
                            _logger.LogDebug("updatedDisplayInfoAbove=" + string.Join(",", rptRow.DisplayInfos));

                            // Each rows cellset is released straight after its display infos have
                            // been read.
                            DestroyCellSet(restWrapper, rowsCellset, _logger);
                        }
                    }
                }
                else
                {
                    // An empty axis blanks every report-row formula and marks the view as having
                    // no data.
                    activeForm.View.HasData = false;

                    foreach (TM1RPTROWFormula rptRow in activeForm.RptRows)
                    {
                        rptRow.SetValue(string.Empty);
                    }
                }

                // AddActiveForm refuses forms with no report rows, so First() has an element for
                // every form registered that way.
                var worksheet = activeForm.RptRows.First().Location.Worksheet;

                _logger.LogDebug("Reduce ActiveForm Size");
                // Removes every data-range row below the template row, which collapses the block
                // back to a single row before it is regrown. For example, a four-row range at
                // zero-based row 10 loses three rows starting at row 11. The final true argument
                // asks Aspose to update references.
                var dataRange = activeForm.View.Location.GetDataRange(activeForm.View.DataNamedRange);
                if (dataRange.RowCount > 1)
                {
                    _logger.LogDebug($"DeleteRows: - {activeForm.RowNumber + 1} - {dataRange.RowCount - 1}");
                    worksheet.Cells.DeleteRows(activeForm.RowNumber + 1, dataRange.RowCount - 1, true);
                }

                _logger.LogDebug("Expand ActiveForm Size");
                // Adds Cardinality - 1 rows under the template row and copies the template into
                // each one. For example, five tuples at row 10 insert rows 11 to 14, and each gets
                // a copy of row 10.
                if (columnsAxis.Cardinality > 1)
                {
                    var rowDiff = columnsAxis.Cardinality - 1;
                    _logger.LogDebug($"Inserting {rowDiff} rows");
                    worksheet.Cells.InsertRows(activeForm.RowNumber + 1, rowDiff, true);

                    for (var rowIndex = 1; rowIndex <= rowDiff; rowIndex++)
                    {
                        worksheet.Cells.CopyRows(worksheet.Cells, activeForm.RowNumber, activeForm.RowNumber + rowIndex, 1);
                    }
                }

                // When there is only one tuple, the template row already holds its values from
                // SetValue, and no indentation or drill entries are queued.
                if (columnsAxis.Cardinality > 1)
                {
                    _logger.LogDebug("Place Row Values");
                    for (var i = 0; i < activeForm.RptRows.Count; i++)
                    {
                        var rptRow = activeForm.RptRows[i];
                        var indentationLevel = rptRow.Indentations;
                        var drillIndicator = rptRow.ConsolidationDrilling;
                        var expandAbove = IsExpandAboveForTM1RptRow(restWrapper, rptRow, paCalcMode);

                        for (var j = 0; j < columnsAxis.Cardinality; j++)
                        {
                            // Row j = 0 keeps the formula value that was already set. Only the
                            // copied rows below it are overwritten with the plain name or alias.
                            var cell = worksheet.Cells[activeForm.RowNumber + j, rptRow.Location.ColNumber];
                            if (j > 0)
                            {
                                var nameOrAlias = GetNameOrAlias(rptRow.Dimension, columnsAxis.Tuples[j].Members[i], rptRow.Alias, mdx.RollupMappings);
                                cell.PutValue(nameOrAlias);
                            }
                            var elementInfo = columnsAxis.Tuples[j].Members[i].GetElementInfoFromTupleMember(rptRow.Dimension, mdx.RollupMappings, expandAbove, rptRow.Alias);

                            // Stores DisplayLevel × Indentations together with the offset j inside
                            // the form. PostProcessing adds that offset to the first row of the
                            // data range.
                            if (indentationLevel > 0)
                            {
                                activeForm.IndentationFormats.Add(new PostProcessingIndentationFormat
                                {
                                    IndentationLevel = GetIndentationLevel(elementInfo, indentationLevel),
                                    ActiveFormRow = j,
                                    SpreadsheetColumn = cell.Column
                                });
                            }

                            // An entry is queued only for an element that has a plus or minus
                            // state. Collapsed is set to true for plus.
                            if (drillIndicator && (elementInfo.IsMinus || elementInfo.IsPlus))
                            {
                                activeForm.DrillIndicatorFormats.Add(new PostProcessingDrillIndicatorFormat
                                {
                                    Collapsed = elementInfo.IsPlus,
                                    ActiveFormRow = j,
                                    SpreadsheetColumn = cell.Column
                                });
                            }
                        }
                    }

                    _logger.LogDebug("Update Named Range");
                    // RowNumber is zero-based and Excel row references are one-based. For example,
                    // RowNumber 10 with five tuples gives $11:$15.
                    worksheet.Workbook.Worksheets.Names[activeForm.View.DataNamedRange].RefersTo = $"='{activeForm.View.Location.SheetName}'!${activeForm.RowNumber + 1}:${activeForm.RowNumber + columnsAxis.Cardinality}";
                }

                DestroyCellSet(restWrapper, cellset, _logger);

                _logger.LogDebug($"Processing ActiveForm Finish Row: {activeForm.RowNumber + 1}");
            }
            catch (Exception ex)
            {
                // Errors that were already set are left in place, so an earlier and more specific
                // error on the view or on a row is not overwritten.
                if (!activeForm.View.IsError)
                {
                    activeForm.View.SetError(ex);
                }
                if (activeForm.RptRows != null)
                {
                    foreach (var rptRow in activeForm.RptRows)
                    {
                        if (!rptRow.IsError)
                        {
                            rptRow.SetError(ex);
                        }
                    }
                }

                // The cellset is non-null only if GetCellset succeeded, so failures before that
                // point have nothing to release.
                if (restWrapper != null && cellset != null)
                {
                    DestroyCellSet(restWrapper, cellset, _logger);
                }

                _logger.LogError(ElneNia.Utils.Static.Utility.MakeErrorDetails(ex));
                _logger.LogError(ex, $"Processing ActiveForm Finish (fail) Row: {activeForm.RowNumber + 1}");
            }
        }
    }

    /// <summary>
    /// Builds each report row's MDX up front. That step is outside the inner try, so an exception
    /// thrown while building it reaches Execute's catch. Each query is then run by itself: an empty
    /// result logs a warning and an exception logs an error, and neither stops the form from
    /// processing.
    /// </summary>
    private void CheckEmptyTm1RptRows(ActiveForm activeForm, ITM1ProviderRw restWrapper)
    {
        foreach (var mdxQueryItem in activeForm.RptRows.Select(r => new { Dimension = r.Dimension, MdxQuery = activeForm.GetMdxRowStatementForCellset(restWrapper, r), FormulaCell = r.Location.Address ?? "" }).ToList())
        {
            try
            {
                var result = restWrapper.GetSubsetElementNamesByMdx(mdxQueryItem.Dimension, mdxQueryItem.MdxQuery, null, false);
                if (result.Count == 0)
                {
                    _logger.LogWarning($"TM1RPTROW in {mdxQueryItem.FormulaCell} results in an MDX expression that returns no elements: '{mdxQueryItem.MdxQuery}'. This Active form will be empty.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"TM1RPTROW in {mdxQueryItem.FormulaCell} results in an MDX expression that is not valid MDX: '{mdxQueryItem.MdxQuery}'. This Active form will be invalid.");
            }
        }
    }

    /// <summary>
    /// Any exception from the attribute lookup is swallowed and turned into null, which makes the
    /// caller keep its current alias.
    /// </summary>
    private static string? GetActualAliasNameIfAvailable(ITM1ProviderRw restWrapper, string dimensionName, string aliasName)
    {
        try
        {
            var tm1Attribute = restWrapper.GetElementAttributeDefinitions(dimensionName, aliasName);

            return tm1Attribute?.Name;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A subset-based row expands above if either its subset or its formula says so. Any other row
    /// uses the formula flag only. Each call asks the provider for the subset info again.
    /// </summary>
    private bool IsExpandAboveForTM1RptRow(ITM1ProviderRw restWrapper, TM1RPTROWFormula rptRow, bool paCalcMode)
    {
        if (rptRow.UseSubset)
        {
            return restWrapper.GetSubsetInfo(rptRow.Dimension, rptRow.Subset, paCalcMode).ExpandAbove || rptRow.ExpandAbove;
        }
        return rptRow.ExpandAbove;
    }

    /// <summary>
    /// Runs once per form, and an exception skips only that form. Forms whose format ID range or
    /// format range is missing are skipped with a debug message.
    /// </summary>
    public void PostProcessing()
    {
        foreach (var activeForm in ActiveForms)
        {
            try
            {
                _logger.LogDebug($"PostProcessing ActiveForm Begin ActiveForm {activeForm.View.ID} row: {activeForm.RowNumber + 1}");

                var formatIdRange = activeForm.View.FormatIDRange;
                var formatRange = activeForm.View.FormatRange;
                if (formatIdRange == null || formatRange == null)
                {
                    _logger.LogDebug($"Missing format or format id range for ActiveForm {activeForm.View.ID} row: {activeForm.RowNumber + 1}");
                    continue;
                }

                var worksheet = activeForm.View.Location.Worksheet;

                var formatIdsCol = formatIdRange.StartColumn;
                Dictionary<string, int> formatIds = [];
                // The loop covers every row of the format ID range, the last row included. If an
                // ID appears twice, the lower row wins.
                for (var i = 0; i <= formatIdRange.EndRow - formatIdRange.StartRow; i++)
                {
                    // An empty ID cell becomes the key "". Data rows whose ID cell is empty read
                    // as null at the lookup below, though, so they never match that key.
                    var nextId = AsposeUtils.GetValue(formatIdRange, i, 0, worksheet.Workbook)?.ToString() ?? "";
                    // The stored value is the absolute sheet row of the format template row. It is
                    // not an offset into the range.
                    formatIds[nextId] = formatIdRange.StartRow + i;
                }

                _logger.LogDebug($"FormatIDColumn: {formatIdsCol}");
                foreach (var pair in formatIds)
                {
                    _logger.LogDebug($"FormatMap: {pair.Key}={pair.Value}");
                }

                var dataRange = activeForm.View.Location.GetDataRange(activeForm.View.DataNamedRange);
                _logger.LogDebug($"Formatting for ActiveForm {activeForm.View.ID} rows: {dataRange.FirstRow} to {dataRange.FirstRow + dataRange.RowCount} and cols: {formatRange.StartColumn} to {formatRange.EndColumn}");
                for (var i = 0; i < dataRange.RowCount; i++)
                {
                    // Each data row's format ID is read from the column where the format ID range
                    // starts.
                    var formatId = worksheet.Cells[dataRange.FirstRow + i, formatIdsCol].Value?.ToString();
                    var formatRowKey = formatId != null && formatIds.ContainsKey(formatId) ? formatIds[formatId] : -1;
                    if (formatRowKey >= 0)
                    {
                        // Only formats are copied, across the format range's columns. For example,
                        // columns 2 to 6 give columnCount 5.
                        var columnCount = 1 + formatRange.EndColumn - formatRange.StartColumn;
                        var area = worksheet.Cells.CreateRange(formatRowKey, formatRange.StartColumn, 1, columnCount);
                        var target = worksheet.Cells.CreateRange(dataRange.FirstRow + i, formatRange.StartColumn, 1, columnCount);
                        target.Copy(area, new PasteOptions { PasteType = PasteType.Formats });
                        // Conditional formats already on the target row are removed first. Each
                        // existing conditional-format range that intersects the format row then
                        // gets an extra area starting at the target row, with that range's own
                        // start and end columns.
                        target.Worksheet.ConditionalFormattings.RemoveArea(target.FirstRow, target.FirstColumn, 1, columnCount);
                        foreach (FormatConditionCollection formatConditionCollection in worksheet.ConditionalFormattings)
                        {
                            for (var rangeIndex = 0; rangeIndex < formatConditionCollection.RangeCount; rangeIndex++)
                            {
                                var intersect = formatConditionCollection.GetCellArea(rangeIndex).GetRange(worksheet).Intersect(area);
                                if (intersect != null)
                                {
                                    formatConditionCollection.AddArea(new CellArea
                                    {
                                        StartRow = target.FirstRow,
                                        EndRow = target.FirstRow + target.RowCount,
                                        StartColumn = formatConditionCollection.GetCellArea(rangeIndex).StartColumn,
                                        EndColumn = formatConditionCollection.GetCellArea(rangeIndex).EndColumn
                                    });
                                }
                            }
                        }
                    }
                    else
                    {
                        _logger.LogDebug($"Missing format key for ActiveForm {activeForm.View.ID} row: {dataRange.FirstRow + i} id: {formatId}");
                    }
                }

                // The drill entries queued by Execute are placed relative to the current first row
                // of the data range, and each cell receives the entry's custom number format.
                foreach (var drillIndicator in activeForm.DrillIndicatorFormats)
                {
                    var cell = worksheet.Cells[dataRange.FirstRow + drillIndicator.ActiveFormRow, drillIndicator.SpreadsheetColumn];
                    var style = cell.GetDisplayStyle();
                    style.Custom = drillIndicator.FormatString;
                    cell.SetStyle(style);
                }

                foreach (var indentation in activeForm.IndentationFormats)
                {
                    // The indent is capped at 250. The style is written only when the level would
                    // actually change.
                    var indentLevel = indentation.IndentationLevel > 250 ? 250 : indentation.IndentationLevel;
                    var cell = worksheet.Cells[dataRange.FirstRow + indentation.ActiveFormRow, indentation.SpreadsheetColumn];
                    var style = cell.GetDisplayStyle();
                    if (style.IndentLevel != indentLevel)
                    {
                        style.IndentLevel = indentLevel;
                        cell.SetStyle(style);
                    }
                }

                var tm1Connection = _tm1ServiceProvider.GetTM1Provider(activeForm.View.Server);
                var paCalcMode = tm1Connection.StoredConnection.GetMetadataProperty(Datasource.Connections.TM1StoredConnection.PACalcMode, true);

                if (!paCalcMode && activeForm.RptRows.Count > 1)
                {
                    _logger.LogDebug("PostProcessing ActiveForm apply Perspectives' hidden repeating element labels behavior.");
                    // the pa-mode doesn't hide repeating values;
                    // also, hide repeating values by default only when more than one column in rptRow;
                    foreach (var rptRow in activeForm.RptRows)
                    {
                        string? previous = null;
                        for (var i = 0; i < dataRange.RowCount; i++)
                        {
                            // A cell is hidden when its text matches the cell directly above it in
                            // the same column. Setting the font to the fill colour hides the label
                            // while keeping its value.
                            var cell = worksheet.Cells[dataRange.FirstRow + i, rptRow.Location.ColNumber];
                            string? value = cell.Value?.ToString();
                            if (value == previous)
                            {
                                var style = cell.GetDisplayStyle();
                                // For a solid pattern Aspose keeps the fill colour in
                                // ForegroundColor. Other patterns fall back to BackgroundColor.
                                style.Font.Color = style.Pattern == BackgroundType.Solid ? style.ForegroundColor : style.BackgroundColor;
                                cell.SetStyle(style);
                            }
                            previous = value;
                        }
                    }
                }

                _logger.LogDebug($"PostProcessing ActiveForm Finish ActiveForm {activeForm.View.ID} row: {activeForm.RowNumber + 1}");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in postprocessor.");
            }
        }

    }

    /// <summary>
    /// A form without report rows is marked as an error on its view and never added, so neither
    /// Execute nor PostProcessing sees it.
    /// </summary>
    internal void AddActiveForm(ActiveForm activeForm)
    {
        if (activeForm.RptRows.Count == 0)
        {
            activeForm.View.SetError(new Exception("Missing report row for ActiveForm"));
            return;
        }
        ActiveForms.Add(activeForm);
    }

    /// <summary>
    /// A rollup mapping replaces the member name. After that, the alias attribute value is returned
    /// when it exists and is non-null, and the name is used otherwise. For example, an alias "Desc"
    /// whose attribute value is null returns the mapped name.
    /// </summary>
    private object GetNameOrAlias(string dimension, CellsetTupleMember member, string? alias, CustomRollupMappings rollupMappings)
    {
        string name = rollupMappings.GetRollupMapping(dimension, member.Name) ?? member.Name;
        if (string.IsNullOrEmpty(alias))
        {
            return name;
        }
        if (member.Element == null)
        {
            return name;
        }
        if (member.Element.AttributeValues.ContainsKey(alias))
        {
            return member.Element.AttributeValues[alias] ?? name;
        }
        return name;
    }

    /// <summary>
    /// For example, DisplayLevel 2 with spacing 3 gives an indent level of 6.
    /// </summary>
    private int GetIndentationLevel(ElementInfo element, int indentationSpacing)
    { 
        return element.DisplayLevel * indentationSpacing;
    }

    /// <summary>
    /// Passing false means the figure is read without forcing a garbage collection first.
    /// </summary>
    private string LogStats() =>
        $"mem: {AsposeUtils.ConvertBytesToMegabytes(GC.GetTotalMemory(false)):n0} MB.";

    /// <summary>
    /// A failure to release the cellset is logged as a warning and not rethrown, so cleanup can
    /// never replace the result or the error of the form being processed.
    /// </summary>
    private void DestroyCellSet(ITM1ProviderRw restWrapper, Cellset cellset, ILogger logger)
    {
        try
        {
            restWrapper.DestroyCellSet(cellset);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, $"Failed to destroy cellset: '{cellset?.Id}'.");
        }
    }
}
