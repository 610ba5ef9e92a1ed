/*
 * Pairs a read-only parameter name with a replaceable value model.
 */
namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel
{
    public interface IParameterValue
    {
        string Name { get; }
        IParameterValueModel Value { get; set; }
    }
}
