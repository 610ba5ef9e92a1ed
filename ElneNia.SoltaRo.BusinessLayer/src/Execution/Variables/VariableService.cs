/*
 * Maps variable type names to the concrete variable classes and builds instances from saved JSON,
 * from an HTML attribute map, or blank by type. Text is scanned for flat brace-delimited tokens.
 * Each token that mentions a variable type is deserialized into its class, with old numeric type
 * codes first upgraded to class names, and the token text is kept as the variable's
 * ReplacementKey. GetVariables offers the kinds available for data collection or for distribution.
 * Failing tokens and maps are skipped or returned as null instead of escaping extraction.
 */
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Common.Application.Variables;
using ElneNia.SoltaRo.BusinessLayer.Execution.Variables.Implementations;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Variables
{
        public class VariableService : IVariableService
        {
                private readonly IDebugSettingsService _debugSettingsService;
                /// <summary>
                /// Keyed by each class's SerializedName; only types listed here can be built by
                /// TryMakeVariable or CreateVariableByType.
                /// </summary>
                private readonly Dictionary<string, Type> _variableTypeMap;

                /// <summary>
                /// Matches a brace pair with no brace inside, so for {"a":{"b":1}} only the inner
                /// {"b":1} is found; JSON with nested objects is never captured whole.
                /// </summary>
                private static Regex _variableRegex = new Regex(@"\{[^{}]+\}", RegexOptions.Compiled);

                public VariableService(IDebugSettingsService _debugSettingsService)
                {
                        this._debugSettingsService = _debugSettingsService;

                        // A throwaway instance of each class supplies its SerializedName. The
                        // collection initializer calls Add, so two classes sharing a name would
                        // throw here.
                        _variableTypeMap = new Dictionary<string, Type>
                        {
                                {new VariableCodeParameter().SerializedName, typeof(VariableCodeParameter)},
                                {new VariableCodeGlobalVariable().SerializedName, typeof(VariableCodeGlobalVariable)},
                                {new VariableCodeTimestamp().SerializedName, typeof(VariableCodeTimestamp)},
                                {new VariableCodeContact().SerializedName, typeof(VariableCodeContact)},

                                {new VariableCodeExcelValue().SerializedName, typeof(VariableCodeExcelValue)},
                                {new VariableCodeExcelScreenshot().SerializedName, typeof(VariableCodeExcelScreenshot)},
                                {new VariableCodeExcelChart().SerializedName, typeof(VariableCodeExcelChart)},
                                {new VariableCodeExcelImage().SerializedName, typeof(VariableCodeExcelImage)},
                                {new VariableCodeContribution().SerializedName, typeof(VariableCodeContribution)},
                                {new VariableCodeExcelWatsonQuery().SerializedName, typeof(VariableCodeExcelWatsonQuery)},
                        };
                }

                /// <summary>
                /// Old variable info saved with just the variable type enum, need to upgrade this to be the variable name
                /// </summary>
                private static string UpgradeVariableTypeEnumToVariableName(string deprecatedEnumValue)
                {
                        // The codes "1" to "9" map to fixed class names, e.g. "3" becomes
                        // nameof(VariableCodeContact). Any other text, including a current class
                        // name, is returned unchanged.
                        if (deprecatedEnumValue == "1")
                        {
                                return nameof(VariableCodeParameter);
                        }
                        else if (deprecatedEnumValue == "2")
                        {
                                return nameof(VariableCodeTimestamp);
                        }
                        else if (deprecatedEnumValue == "3")
                        {
                                return nameof(VariableCodeContact);
                        }
                        else if (deprecatedEnumValue == "4")
                        {
                                return nameof(VariableCodeExcelValue);
                        }
                        else if (deprecatedEnumValue == "5")
                        {
                                return nameof(VariableCodeExcelScreenshot);
                        }
                        else if (deprecatedEnumValue == "6")
                        {
                                return nameof(VariableCodeExcelChart);
                        }
                        else if (deprecatedEnumValue == "7")
                        {
                                return nameof(VariableCodeExcelImage);
                        }
                        else if (deprecatedEnumValue == "8")
                        {
                                return nameof(VariableCodeGlobalVariable);
                        }
                        else if (deprecatedEnumValue == "9")
                        {
                                return nameof(VariableCodeContribution);
                        }
                        else
                        {
                                return deprecatedEnumValue;
                        }
                }

                public List<IVariableCode> GetVariables(bool isDataCollection)
                {
                        // Data collection gets only the contact, contribution, global and
                        // timestamp kinds; the Excel kinds, which throw on contribution, are left
                        // out.
                        if (isDataCollection)
                        {
                                return
                                [
                                        new VariableCodeContact(),
                                        new VariableCodeContribution(),
                                        new VariableCodeGlobalVariable(),
                                        new VariableCodeTimestamp(),
                                ];
                        }
                        
                        // The distribution list omits VariableCodeContribution, whose distribution
                        // processing throws.
                        var res = new List<IVariableCode>
                        {
                                new VariableCodeContact(),
                                new VariableCodeGlobalVariable(),
                                new VariableCodeParameter(),
                                new VariableCodeTimestamp(),

                                new VariableCodeExcelValue(),
                                new VariableCodeExcelChart(),
                                new VariableCodeExcelImage(),
                                new VariableCodeExcelScreenshot(),
                        };

                        // VariableCodeExcelWatsonQuery is offered only when the debug settings
                        // report QA mode.
                        if (_debugSettingsService.IsQAMode)
                                res.Add(new VariableCodeExcelWatsonQuery());

                        return res;
                }

                public IVariableCode CreateVariableFromObjectJson(string json)
                {
                        // Case-insensitive pre-check: a token without the text "variabletype"
                        // anywhere yields null and is never parsed.
                        if (!json.ToLower().Contains("variabletype"))
                        {
                                return null;
                        }

                        // The whole token must parse as string-to-string pairs, and a null result
                        // throws. The key lookup that follows is case-sensitive, so a token
                        // spelled "variabletype" passes the pre-check, finds no type, and leaves
                        // "", which TryMakeVariable rejects by throwing.
                        var jsonObject = JsonConvert.DeserializeObject<Dictionary<string, string>>(json) ?? throw new ArgumentOutOfRangeException();
                        var variableType = jsonObject.GetValueOrDefault("VariableType", "");
                        variableType = UpgradeVariableTypeEnumToVariableName(variableType);
                        // The same JSON is deserialized a second time, now into the concrete
                        // class.
                        var variable = TryMakeVariable(variableType, json);
                        if (variable != null)
                        {
                                // ReplacementKey stores the exact token text, braces included, as
                                // it appeared in the source string.
                                variable.ReplacementKey = json;
                        }
                        return variable;
                }

                public IVariableCode CreateVariableFromHTMLMap(Dictionary<string, string> map)
                {
                        try
                        {
                                // Map keys are expected in lowercase: "variabletype" here, and
                                // each property name lower-cased below.
                                string varType = map.GetValueOrDefault("variabletype", "");
                                var variable = CreateVariableByType(varType);
                                //Following is reflection based dynamic variable logic

                                PropertyInfo[] properties = variable.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

                                // Every writable public instance property is set to the map's
                                // text, or to "" when the key is absent, so unlisted properties
                                // are overwritten with "". Writing a string into a non-string
                                // property throws and lands in the catch.
                                foreach (PropertyInfo p in properties)
                                {
                                        string PropValue = map.GetValueOrDefault(p.Name.ToLower(), string.Empty);
                                        if (p.CanWrite)
                                                p.SetValue(variable, PropValue);
                                }
                                return variable;
                        }
                        catch (Exception ex)
                        {
                                // Any failure, including an unknown type name, becomes a null
                                // result for the caller.
                                return null;
                        }
                }

                public IVariableCode TryMakeVariable(string varType, string json)
                {
                        // An unmapped type name throws ArgumentOutOfRangeException, which the
                        // extraction loop swallows.
                        var variableType = _variableTypeMap.GetValueOrDefault(varType);
                        if (variableType == null)
                        {
                                throw new ArgumentOutOfRangeException();
                        }

                        return JsonConvert.DeserializeObject(json, variableType) as IVariableCode;
                }

                /// <summary>
                /// Creates a new instance of an ivariable with the known type but none of the configuration options
                /// </summary>
                public IVariableCode CreateVariableByType(string varType)
                {
                        var variableType = _variableTypeMap.GetValueOrDefault(varType);
                        if (variableType == null)
                        {
                                throw new ArgumentOutOfRangeException();
                        }

                        // Uses the parameterless constructor, so every property keeps its default
                        // value.
                        return Activator.CreateInstance(variableType) as IVariableCode;
                }

                private static List<string> GetVariableMatches(string input)
                {
                        var matches = new List<string>();
                        // A null or empty input gives an empty list without running the regex.
                        if (string.IsNullOrEmpty(input))
                        {
                                return matches;
                        }

                        foreach (Match match in _variableRegex.Matches(input))
                        {
                                matches.Add(match.Value);
                        }

                        return matches;
                }

                public List<IVariableCode> ExtractVariablesFromString(List<string> input)
                {
                        // Flattens the per-string results, keeping the input order.
                        return input.SelectMany(ExtractVariablesFromString)
                                .ToList();
                }

                public List<IVariableCode> ExtractVariablesFromString(string input)
                {
                        var res = new List<IVariableCode>();

                        var matches = GetVariableMatches(input);
                        foreach (var match in matches)
                        {
                                // Each token is tried on its own, and one that throws is skipped
                                // while the rest are still returned. For example, "Dear
                                // {"VariableType":"VariableCodeContact","FieldType":"NAME"}, {x}"
                                // yields one contact variable, and "{x}" is dropped by the
                                // pre-check.
                                try
                                {
                                        var variableObject = CreateVariableFromObjectJson(match);

                                        if (variableObject is not null)
                                        {
                                                res.Add(variableObject);
                                        }
                                }
                                catch (Exception)
                                {
                                        continue;
                                }
                        }

                        return res;
                }
        }
}
