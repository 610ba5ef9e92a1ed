/*
 * Creates variable codes from object JSON or a string map, extracts them from one string or a list
 * of strings, and lists variables for a data-collection flag.
 */
using System.Collections.Generic;
using ElneNia.SoltaRo.Plugin.Common.Application.Variables;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Variables;

public interface IVariableService
{
    // Creation
    IVariableCode CreateVariableFromObjectJson(string json);
    IVariableCode CreateVariableFromHTMLMap(Dictionary<string, string> map);
    
    // Parsing
    List<IVariableCode> ExtractVariablesFromString(List<string> input);
    List<IVariableCode> ExtractVariablesFromString(string input);

    // Providers
    public List<IVariableCode> GetVariables(bool isDataCollection);
}
