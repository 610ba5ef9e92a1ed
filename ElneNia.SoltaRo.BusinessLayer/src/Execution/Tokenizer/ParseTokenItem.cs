/*
 * Carries one token found by parsing: its type, its identifier and its variable code, as plain
 * settable properties.
 */
using System;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Tokenizer
{
    public class ParseTokenItem
    {
        public string Type { get; set; }
        public string Identifier { get; set; }
        public string VariableCode { get; set; }

        public ParseTokenItem()
        {
        }
    }
}
