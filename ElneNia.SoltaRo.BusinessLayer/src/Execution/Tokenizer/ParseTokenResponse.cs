/*
 * Pairs a source text with its tokenized form and the list of token items parsed from it, all as
 * settable properties.
 */
using System.Collections.Generic;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Tokenizer
{
    public class ParseTokenResponse
    {
        public string OriginalText { get; set; }
        public string TokenizedText { get; set; }
        public List<ParseTokenItem> Tokens { get; set; }
        public ParseTokenResponse()
        {
        }


    }
}
