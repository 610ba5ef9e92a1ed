/*
 * Persisted form of the Oracle value model, with the same four values; OracleValueModel builds one
 * through the parameterless constructor and an object initializer, and SerializedName gives the
 * fixed type name used for serialization.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.Plugin.Oracle.Datasource.Parameters.SaveModel;

public class SaveOracleValueModel : ISaveParameterValueModel, ISerializableType
{
    public string SerializedName => "SaveOracleValueModel";
    public string Application { get; set; }
    public string Cube { get; set; }
    public string Dimension { get; set; }
    public List<string> MemberNames { get; set; }

    public SaveOracleValueModel()
    {
    }

    public SaveOracleValueModel(string application, string cube, string dimension, List<string> memberNames)
    {
        Application = application;
        Cube = cube;
        Dimension = dimension;
        // Copies the list so the save model doesn't share it with the caller.
        MemberNames = memberNames.ToList();
    }

    public string GetValue()
    {
        throw new NotImplementedException();
    }
}
