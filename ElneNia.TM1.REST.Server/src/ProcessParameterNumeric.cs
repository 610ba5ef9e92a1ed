/*
 * Holds one numeric process parameter and tracks edits through ITrackChanges. Changed starts false
 * and turns true on the first setter call that really changes name, prompt or value. The internal
 * constructor writes the fields directly, so a new parameter reports no change. Values that do not
 * parse as a number are refused.
 */
using System;
using Newtonsoft.Json.Linq;

namespace ElneNia.TM1.REST.Server
{
    public class ProcessParameterNumeric : IProcessParameter, ITrackChanges
    {
        private string _name;
        private string _prompt;
        private object _value;
        
        private ProcessParameterNumeric()
        {
            Changed = false;
        }

        internal ProcessParameterNumeric(string name, string prompt, double value)
            : this()
        {
            _name = name;
            _prompt = prompt;
            _value = value;
        }

        public ProcessVariableType Type =>  ProcessVariableType.Numeric;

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
                // Values are compared as text, so setting "5" over a stored 5.0 is no change,
                // because both print as "5". A new value must pass double.TryParse, and it is then
                // stored as the object passed, not converted; null or "abc" throws.
                if (_value?.ToString() != value?.ToString())
                {
                    if (double.TryParse(value?.ToString(), out double test))
                    {
                        _value = value;
                        Changed = true;
                    }
                    else throw new ArgumentException("A numeric default value is required for this process parameter type.");

                }
            }
        }

        public bool Changed { get; private set; }
    }
}
