using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ElneNia.SoltaRo.Plugin.Pigment.Services.Data;
using ElneNia.SoltaRo.Plugin.Pigment.Services.ReportParser.Model;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.Calculation
{
    /// <summary> A query against a PigmentReportSpec </summary>
    public class PigmentQuery
    {
        private readonly IPigmentDataProvider _dataProvider;

        public PigmentQuery(IPigmentDataProvider dataProvider, PigmentReportSpec pigmentSheetReportSpec)
        {
            _dataProvider = dataProvider;
            ReportSpec = pigmentSheetReportSpec;
        }

        /// <summary> The results of the query </summary>
        public PigmentDataResult DataResult { get; set; }

        /// <summary> Number of cells that are associated with this query </summary>
        public int CellCount { get; set; }

        /// <summary> A name for the query - used for debugging </summary>
        public string Name { get; set; }

        public PigmentReportSpec ReportSpec { get; set; }

        public PigmentDataResult LoadData(PigmentQuery query, CancellationToken cancellationToken)
        {
            return _dataProvider.LoadData(query, cancellationToken);
        }

        /// <summary>
        /// Builds the body of the view data request: every report dimension becomes a page filter
        /// listing its element ids, followed by the metric and the selected scenarios.
        /// </summary>
        public string GetDataRequest()
        {
            var pageModalityIds = new JObject();
            var jObject = new JObject { { "pageModalityIds", pageModalityIds } };
            // A repeated dimension id replaces the earlier filter instead of adding to it.
            foreach (var dimension in ReportSpec.Dimensions)
                jObject["pageModalityIds"][dimension.Id] = new JArray(dimension.Elements.Select(e => e.Id));

            jObject["pageValueFieldId"] = ReportSpec.MetricId;
            // Each scenario is sent as an object carrying its kind and modality id, in the order
            // they appear in the spec.
            jObject["selectedScenarios"] = new JArray(ReportSpec.Scenarios.Select(x => new JObject { new JProperty("kind", x.Kind), new JProperty("modalityId", x.Modality) }));
            return JsonConvert.SerializeObject(jObject);
        }
    }
}
