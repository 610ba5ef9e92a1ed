using System.Collections.Generic;

namespace ElneNia.TM1.REST.Server;

/// <summary>
///     The rule of a cube.
/// </summary>
public interface ICubeRule
{
    string RuleText { get; }
    List<string> GetRuleLines();
}
