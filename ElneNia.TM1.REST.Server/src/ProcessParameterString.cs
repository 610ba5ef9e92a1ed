/*
 * Holds one string process parameter with the same change tracking as the numeric form: Changed
 * turns true only when a setter receives a different value, and the internal constructor leaves it
 * false.
 */
using System;
using Newtonsoft.Json.Linq;

namespace ElneNia.TM1.REST.Server
{
    public class ProcessParameterString : IProcessParameter, ITrackChanges
    {
        private string _name;
        private string _prompt;
        private object _value;

        private ProcessParameterString()
        {
            Changed = false;
        }

        internal ProcessParameterString(string name, string prompt, string value)
            : this()
        {
            _name = name;
            _prompt = prompt;
            _value = value;
        }

        public ProcessVariableType Type => ProcessVariableType.String;

        public string Name 
        {
            get { return _name; }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    Changed = true;
                }
            }
        }

        public string Prompt
        {
            get { return _prompt; }
            set
            {
                if (_prompt != value)
                {
                    _prompt = value;
                    Changed = true;
                }
            }
        }
        
        public object Value
        {
            get { return _value; }
            set
            {
                // Values are compared as text, and any object is stored in its string form, e.g.
                // setting 42 stores "42"; null is stored as an empty string.
                if (_value?.ToString() != value?.ToString())
                {
                    _value = value?.ToString() ?? "";
                    Changed = true;
                }
            }
        }

        public bool Changed { get; private set; }
    }
}
