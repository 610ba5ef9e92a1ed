/*
 * Replaces sheet parameter placeholders written as %param_Name% or %param:Name% with values from a
 * dictionary supplied at construction. TokenizeText finds every placeholder in the input and looks
 * each captured name up in the dictionary. It then substitutes that value, or removes the
 * placeholder when the name is absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Tokenizer;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Tokenizer
{
    public class SheetTokenReplacerV5 : ITokenReplacer
    {
        private readonly Dictionary<string, string> _sheetParameters;

        private readonly ILogger _logger;

        public SheetTokenReplacerV5(Dictionary<string, string> sheetParameters, ILogger logger)
        {
            _sheetParameters = sheetParameters;
            _logger = logger;
        }


        public string TokenizeImages(string text, out Dictionary<string, Stream> usedStreams)
        {
            throw new NotImplementedException();
        }

        public bool ContainsTokens(string impersonateEmail)
        {
            throw new NotImplementedException();
        }

        public string TokenizeText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            var newText = text;

            // The lazy group stops at the first closing percent sign, so "%param_Region% and
            // %param_Year%" yields two matches, Region and Year, rather than one long name.
            var pattern = "%param[_:](.+?)%";

            var matches = Regex.Matches(text, pattern);

            foreach (Match match in matches)
            {
                if (match.Length == 0) continue;
                if (match.Groups.Count < 2) continue;

                var matchText = match.Value;
                var parameterName = match.Groups[1].Value;

                if (_sheetParameters.ContainsKey(parameterName))
                {
                    var value = _sheetParameters[parameterName];

                    // Matches come from the original text, but Replace works on the growing result
                    // and swaps every copy at once, so a repeated placeholder is handled on its
                    // first match.
                    newText = newText.Replace(matchText, value);
                }
                else
                {
                    // Unknown names vanish rather than staying visible: with only Region=West,
                    // "Sales %param_Region% %param:Year%" becomes "Sales West ".
                    newText = newText.Replace(matchText, String.Empty);
                }

            }

            return newText;
        }

        public string TokenizeFileName(string text)
        {
            throw new NotImplementedException();
        }
    }
}
