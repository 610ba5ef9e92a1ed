namespace ElneNia.SoltaRo.Framework.Data.Plugin.Data.Tables.RuntimeData
{
    /// <summary>
    /// Rows of the administration tree's plugin items (datasources, report providers); their id
    /// members carry the names of the editors' id parameters.
    /// </summary>
    public class ComponentItems
    {
        public class DataSourceItem
        {
            public string ConnectionId { get; set; }
        }

        public class ReportProvidersItem
        {
            public string InstanceId { get; set; }
        }
    }

    /// <summary>
    /// Row of the administration tree's distributor items; DistributorId is the distributor
    /// editor's id parameter.
    /// </summary>
    public class DistributionsItem
    {
        public string DistributorId { get; set; }
    }
}
