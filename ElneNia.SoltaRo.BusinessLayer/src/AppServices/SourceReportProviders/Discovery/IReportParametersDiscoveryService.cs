/*
 * Asynchronously returns workbook variable metadata for a report model; ClearCache lets callers
 * drop any cached metadata.
 */
using System.Threading.Tasks;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders.Discovery;

public interface IReportParametersDiscoveryService
{
    Task<WorkbookVariableItem> GetWorksheetMetadata(ReportModel reportModel);
    void ClearCache();
}
