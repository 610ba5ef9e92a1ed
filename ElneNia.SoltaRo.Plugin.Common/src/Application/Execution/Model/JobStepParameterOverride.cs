/*
 * Holds a name and a value as a pair, with a Clone that builds a new pair and a ToString of the
 * form { name , value }.
 */
namespace ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;

public class JobStepParameterOverride
{
    public string Name;
    public string Value;

    public JobStepParameterOverride()
    {
    }

    public JobStepParameterOverride(string name, string value)
    {
        Name = name;
        Value = value;
    }

    /// <summary>
    /// Calls Clone on both strings, so Name and Value must both be non-null here.
    /// </summary>
    public JobStepParameterOverride Clone()
    {
        return new JobStepParameterOverride((string)Name.Clone(), (string)Value.Clone());
    }

    public override string ToString()
    {
        return "{ " + Name + " , " + Value + " }";
    }
}
