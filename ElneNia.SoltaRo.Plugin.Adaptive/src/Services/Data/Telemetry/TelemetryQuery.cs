/*
 * Summarises one report query for telemetry, either as a run that did not happen, together with
 * its exception, or as a run whose response vectors are checked against the requested ones. Both
 * constructors fill the counters and the serialized request and response before calling LogReport,
 * which reads those properties, so these assignments must stay ahead of that call. LogReport pairs
 * each requested vector with a response of the same key and tabulates the pairs. It counts
 * unmatched responses into Superfluous and stores a summary header followed by the detail in Log.
 */
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Request;
using ElneNia.Utils.Static;
using System.Data;
using System.Text;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.Data.Telemetry;

public class TelemetryQuery
{
    public int Requested { get; set; }
    public int? Responded { get; set; }
    public string Source { get; }
    public int? Hit { get; set; }
    public int? Waste { get; set; }
    public int? Superfluous { get; set; }
    public double Efficiency { get; set; }
    public string Log { get; set; }
    public string ApiRequest { get; set; }
    public string ApiResponse { get; set; }
    public Exception ReasonForNotRunning { get; set; }

    /// <summary>
    /// Used when the query did not run. Responded, Hit and Waste stay null, Efficiency is zero and
    /// Superfluous is never set, because LogReport gets no response list and only lists the
    /// requested vector keys.
    /// </summary>
    public TelemetryQuery(string source, AIReport query, Exception exception)
    {
        ReasonForNotRunning = exception;

        var vectors = query.GetVectors();
        Requested = vectors.Count;
        Responded = default;
        Hit = default;
        Waste = default;
        Efficiency = 0;

        Source = source;
        ApiRequest = query.SerializedReportForTelemetry;
        ApiResponse = query.SerializedResponseForTelemetry;

        LogReport(query, vectors);
    }

    public TelemetryQuery(string source, AIReport query, List<AIVector> responseVectors, int totalHits)
    {
        var requestVectors = query.GetVectors();
        Requested = requestVectors.Count;
        Responded = responseVectors.Count;
        Source = source;
        Hit = totalHits;
        // Waste counts responses beyond the hits, for example 12 responses with 8 hits gives 4.
        Waste = responseVectors.Count - totalHits;
        // Hits are divided by requested vectors, not responded ones: 8 hits out of 10 requested
        // gives 0.8. With zero requested vectors the double division yields NaN or Infinity
        // instead of throwing.
        Efficiency = (double)totalHits / (double)requestVectors.Count;

        ApiRequest = query.SerializedReportForTelemetry;
        ApiResponse = query.SerializedResponseForTelemetry;

        LogReport(query, requestVectors, responseVectors);
    }

    private void LogReport(AIReport query, List<AIVector> requestVectors, List<AIVector> responseVectors = null)
    {
        var sb = new StringBuilder();

        if (ReasonForNotRunning != null)
        {
            sb.AppendLine("Reason For Not Running:" + ReasonForNotRunning.Message);
        }

        sb.AppendLine("AI Report Spec:");
        sb.AppendLine($"  Show Cell Notes: {query.ShowCellNotes}");
        sb.AppendLine($"  Suppress Zeroes: {query.SuppressZeroes}");
        sb.AppendLine($"  Suppress Rollups: {query.SuppressRollups}");
        query.Log(sb);

        if (responseVectors != null)
        {
            sb.AppendLine("VECTORS:");
            // This copy is used up as request vectors find their matches, so whatever remains
            // afterwards are responses that no request asked for, and the caller's list is left as
            // it was.
            var superfluousVectors = responseVectors.ToList();

            using var vectorTable = new DataTable();

            //DIMENSIONS
            var dimensions = requestVectors.SelectMany(x => x.Coordinates).DistinctBy(y => y.DimensionKey).ToList();

            vectorTable.Columns.Add("Status");
            vectorTable.Columns.Add("Value");
            foreach (var d in dimensions)
            {
                vectorTable.Columns.Add(d.TypeKeyForLogging);
            }

            foreach (var requestVector in requestVectors)
            {
                // Only the first response with the same key is paired and removed, so a second
                // response with a duplicate key stays behind and is counted as superfluous.
                var responseVector = superfluousVectors.FirstOrDefault(x => x.Key == requestVector.Key);
                superfluousVectors.Remove(responseVector);

                // When zero suppression is on, a missing response is taken to be a suppressed zero
                // and shown as ZERO with value 0; otherwise it is a MISS with n/a.
                var rowStatus = responseVector != null ? "MATCH" : (query.SuppressZeroes > 0 ? "ZERO" : "MISS");
                string rowValue = null;
                if (responseVector != null)
                {
                    if (responseVector.IsBlank)
                    {
                        rowValue = "BLANK";
                    }
                    else
                    {
                        // Math.Round with no mode rounds halves to even, so 2.5 is logged as 2 and
                        // 3.5 as 4.
                        rowValue = Math.Round(responseVector.Value).ToString();
                    }
                }
                else
                {
                    if (query.SuppressZeroes > 0)
                    {
                        rowValue = "0";
                    }
                    else
                    {
                        rowValue = "n/a";
                    }
                }


                var row = vectorTable.NewRow();
                row["Status"] = rowStatus;
                row["Value"] = rowValue;
                foreach (var coordinate in dimensions)
                {
                    var exisitingRequestCoordinate = requestVector.Coordinates.FirstOrDefault(x => x.DimensionKey == coordinate.DimensionKey);
                    if (exisitingRequestCoordinate != null)
                    {
                        row[coordinate.TypeKeyForLogging] = exisitingRequestCoordinate.Element.Key;
                    }
                }

                vectorTable.Rows.Add(row);
            }


            sb.AppendLine(vectorTable.ToFixedStringTable());

            // Unable to find the request for some vectors?!
            Superfluous = superfluousVectors.Count;
            // Superfluous has just been set to the leftover count, before the header below prints
            // it. Each leftover is listed as key=value.
            if (superfluousVectors.Count > 0)
            {
                sb.AppendLine($"SUPERFLUOUS VECTORS:");
                sb.AppendLine("WHERE DID THESE TUPLES COME FROM?!?");

                foreach (var vector in superfluousVectors)
                {
                    sb.AppendLine($"\t{vector.Key}={vector.Value}");
                }
            }
        }
        else
        {
            //Just vectors
            foreach (var vector in requestVectors)
            {
                sb.AppendLine($"\t{vector.Key}");
            }
        }

        sb.AppendLine("");
        sb.AppendLine("API Request:");
        sb.AppendLine(ApiRequest);

        sb.AppendLine("");
        sb.AppendLine("API Response:");
        sb.AppendLine(ApiResponse);

        // The counter header is built last but placed ahead of the detail, so Superfluous and the
        // other counters must already hold their final values here.
        var logMessage = new StringBuilder();
        logMessage.AppendLine("AI REPORT:");
        logMessage.AppendLine($"   Source: {Source}");
        logMessage.AppendLine($"   Requested: {Requested}");
        logMessage.AppendLine($"   Responses: {Responded}");
        logMessage.AppendLine($"   Hits: {Hit}");
        logMessage.AppendLine($"   Waste: {Waste}");
        logMessage.AppendLine($"   Superfluous: {Superfluous}");
        logMessage.AppendLine($"   Efficiency: {Efficiency}");
        logMessage.AppendLine("");
        logMessage.AppendLine(sb.ToString());

        Log = logMessage.ToString();
    }
}
