/*
 * Describes one process variable by name, position and type, with the type parsed from text when
 * the object is built.
 */
using System;
using Newtonsoft.Json.Linq;

namespace ElneNia.TM1.REST.Server
{
    public class ProcessVariable : IProcessVariable
    {
        public string Name { get; set; }

        public ProcessVariableType VariableType { get; set; }

        public int Position { get; set; }

        public ProcessVariable(string name, string variableType, int position)
        {
            Name = name;
            Position = position;
            // Parsing is case-sensitive; text that matches no ProcessVariableType name leaves
            // VariableType at the enum's default value.
            if (Enum.TryParse(variableType, out ProcessVariableType varType))
            {
                VariableType = varType;
            }
        }
    }
}
