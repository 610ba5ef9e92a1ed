namespace ElneNia.SoltaRo.Plugin.Pigment.Services.Calculation
{
    /// <summary>
    /// Where a refreshed value cell came from: the application, view and metric, and the member
    /// of each dimension; a PIGMENTINPUT formula writes its value back to it.
    /// </summary>
    public class PigmentInputTuple
    {
        public string ApplicationId { get; set; }
        public string ViewId { get; set; }
        public string MetricId { get; set; }
        public Dictionary<string, string> Tuple { get; set; }
    }
}
