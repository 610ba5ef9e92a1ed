/*
 * Holds the server, item and optional ID parts that ParseServerItem splits from a reference.
 */
namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.Models
{
    public class Tm1ServerItem
    {
        public string Server { get; set; }
        public string Item { get; set; }
        public string ID { get; set; }
    }
}
