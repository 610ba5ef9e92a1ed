/*
 * Result of a datasource calculation run: collected exceptions, input tuple logs, extra report
 * text and whether the workbook was changed. Every member is settable.
 */
using System;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService
{
    public interface IDatasourceCalculateResult
    {
        List<Exception> Exceptions { get; set; }
        List<IInputTupleLog> InputTuples { get; set; }
        string AdditionalReportDetails { get; set; }
        bool WorkbookModified { get; set; }
    }
}
