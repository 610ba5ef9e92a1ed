/*
 * Pairs an Aspose worksheet with the report spec read from the workbook's web extension JSON.
 * CreateInstance looks up the sheet's UniqueId in the latest pages selection. It returns null when
 * that entry is missing or lacks dimensions or scenarios. Otherwise it copies the metric and view
 * ids, the scenarios, and the dimensions in JSON order, then attaches the connection whose
 * workSheetId equals the same UniqueId.
 */
using Aspose.Cells;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ElneNia.SoltaRo.Plugin.Pigment.Services.ReportParser.Model;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.ReportParser.Model
{
    public class PigmentWorksheet
    {
        [JsonIgnore]
        public Worksheet Worksheet { get; }
        public PigmentReportSpec ReportSpec { get; set; }

        public PigmentWorksheet(Worksheet worksheet, PigmentReportSpec reportSpec)
        {
            Worksheet = worksheet;
            ReportSpec = reportSpec;
        }

        public static PigmentWorksheet CreateInstance(Worksheet worksheet, string connections, string latestPagesSelection)
        {
            // Deserializing first and calling ToString accepts either a JSON object or a JSON
            // string that holds the object's text, since both end up as object text for
            // JObject.Parse.
            JObject deserializedLatestPages = JObject.Parse(JsonConvert.DeserializeObject(latestPagesSelection).ToString());
            JToken latestPages = deserializedLatestPages[worksheet.UniqueId];
            if (latestPages == null)
            {
                // Page did not have a Data Connection
                return null;
            }

            JToken dimensions = latestPages["dimensions"];
            if (dimensions == null)
            {
                return null;
            }

            JToken scenario = latestPages["scenarios"];
            if (scenario == null)
            {
                return null;
            }

            PigmentReportSpec reportSpec = new PigmentReportSpec();
            reportSpec.SheetId = worksheet.UniqueId;
            reportSpec.MetricId = latestPages["metricId"].Value<string>();
            reportSpec.ViewId = latestPages["viewId"].Value<string>();
            reportSpec.Scenarios = new List<PigmentReportScenario>();

            foreach (JToken scenarioChild in scenario.Children())
            {
                reportSpec.Scenarios.Add(new PigmentReportScenario()
                {
                    Kind = scenarioChild["kind"].Value<string>(),
                    Modality = scenarioChild["modalityId"].Value<string>(),
                });
            }

            List<string> orderedDimensions = new List<string>();
            // Walks the properties with First and Next to keep their JSON order; the casts require
            // dimensions to be an object. {"Region":["a","b"],"Month":["m1"]} gives Region with
            // two elements, then Month with one.
            for (JProperty obj = (JProperty)dimensions.First; obj != null; obj = (JProperty)obj.Next)
            {
                orderedDimensions.Add(obj.Name);
            }
            reportSpec.Dimensions = new List<PigmentReportDimension>();
            foreach (string orderedDimension in orderedDimensions)
            {
                List<PigmentReportElement> elements = new List<PigmentReportElement>();
                foreach (string value in dimensions[orderedDimension].Values<string>())
                {
                    elements.Add(new PigmentReportElement() { Id = value });
                }
                reportSpec.Dimensions.Add(new PigmentReportDimension() { Id = orderedDimension, Elements = elements });
            }


            // The same double parse as for the pages selection, so the connections may also arrive
            // as a string holding JSON.
            string jsonString = JsonConvert.DeserializeObject(connections).ToString();
            List<PigmentConnection> connectionList = JsonConvert.DeserializeObject<List<PigmentConnection>>(jsonString);

            // Find returns null when no connection names this sheet, so Connection may be null.
            reportSpec.Connection = connectionList.Find(x => x.workSheetId == worksheet.UniqueId);
            return new PigmentWorksheet(worksheet, reportSpec);
        }
    }
}
