/*
 * Records one distribution attempt: the distributor, the send time (local time when the entry is
 * created), the details, and whether it succeeded along with any error text.
 */
namespace ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model
{
    public class DistributionLogEntry
    {
        public DateTime SendTime { get; set; } = DateTime.Now;

        public string DistributorId { get; set; }

        public string Details { get; set; }

        public bool Success { get; set; }

        public string ErrorMessage { get; set; }

        public string ErrorDetails { get; set; }
    }
}
