/*
 * Contract for the Oracle calls the plugin makes: a test command, listing applications, listing an
 * application's dimensions and a dimension's elements, and issuing a data query against an
 * application's cube. The calculation service passes a worksheet's provider as the application
 * when it issues its query.
 */
using ElneNia.SoltaRo.Plugin.Oracle.Services.API.Model.GetApplications;
using ElneNia.SoltaRo.Plugin.Oracle.Services.API.Model.GetDimensions;
using ElneNia.SoltaRo.Plugin.Oracle.Services.API.Model.GetElements;
using ElneNia.SoltaRo.Plugin.Oracle.Services.ReportParser.Query;
using System.Threading.Tasks;
using ElneNia.SoltaRo.Plugin.Oracle.Services.API.Model.GetData;

namespace ElneNia.SoltaRo.Plugin.Oracle.Services.API
{
    public interface IOracleAPI
    {
        void RunTestCommand();

        Task<GetApplicationsResponse> GetApplications();
        Task<OracleGetDimensionsResponse> GetDimensions(string application);
        Task<GetDimensionsResponse> GetElements(string application, string dimension);
        Task<GetDataResponse> IssueDataQuery(string application, string cube, OracleDataQuery dataQuery);
    }
}
