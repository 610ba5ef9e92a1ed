/*
 * Pairs a contribution field name with the data source field it maps to.
 */
namespace ElneNia.SoltaRo.Plugin.Common.Application.DataCollection;

public class FieldMapping
{
    public string ContributionFieldName { get; set; }
    public string MappedDataSourceField { get; set; }
}
