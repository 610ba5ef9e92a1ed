/*
 * Expands placeholder tokens in text against a single captured point in time, a name, a parameter
 * map and a map of named streams. The constructor registers six named tokens: four fixed literals
 * and two regex patterns whose first group captures a time format or a parameter name.
 * TokenizeText resolves tokens to values, and TokenizeFileName additionally makes the result fit
 * for a file name. TokenizeImages and ParseTokens instead swap tokens for generated identifiers
 * and report what each identifier stands for. The Date, Time and SortableTime entries get their
 * values only when TokenizeText runs, so the value checks see them only after that.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ElneNia.SoltaRo.BusinessLayer.Execution.Tokenizer;

namespace ElneNia.SoltaRo.BusinessLayer.V4.Database
{
    public class TokenReplacer
    {
        /// <summary>
        /// Keyed by token name, not by the token pattern; TokenizeText writes Date, Time and
        /// SortableTime values into these shared entries.
        /// </summary>
        private readonly Dictionary<string, ReplacementToken> _tokenDictionary;

        /// <summary>
        /// All three stamps come from the one constructor time, so every replacement in one
        /// instance shows the same moment; hyphens and dots keep these formats free of path
        /// separators.
        /// </summary>
        private readonly string _dateStamp;
        private readonly string _timeStamp;
        private readonly string _sortableTimeStamp;
        private readonly DateTime _now;
        /// <summary>
        /// Both maps are held by reference, so the caller's later changes are seen. Keys containing
        /// "{" are treated as literal placeholders to replace as a whole.
        /// </summary>
        private readonly Dictionary<string, string> _paramList;
        private readonly Dictionary<string, Stream> _streamList;

        public TokenReplacer(string name, DateTime now, Dictionary<string, string> parameters, Dictionary<string, Stream> streamValues)
        {
            _tokenDictionary = new Dictionary<string, ReplacementToken>();

            _dateStamp = now.ToString("MM-dd-yyyy");
            _timeStamp = now.ToString("HH-mm-ss");
            _sortableTimeStamp = now.ToString("yyyy-MM-dd HH.mm.ss");
            _now = now;
            _paramList = parameters;
            _streamList = streamValues;

            // Only Name gets a value here; the others start empty. The last two patterns need "_"
            // or ":" then at least one character, matched lazily up to the next "%", so "%ts%"
            // never matches CustomTime.
            AddToken("Name", "%r%", name);
            AddToken("Date", "%d%");
            AddToken("Time", "%t%");
            AddToken("SortableTime", "%ts%");
            AddToken("CustomTime", "%ts[_:](.+?)%");
            AddToken("Parameter", "%param[_:](.+?)%");
        }
        /// <summary>
        /// Uses an empty name, the current local time and empty maps, so only the time tokens can
        /// produce non-empty output.
        /// </summary>
        public TokenReplacer() : this("", DateTime.Now, new Dictionary<string, string>(), new Dictionary<string, Stream>())
        {

        }

        /// <summary>
        /// Searches the text for token values, not token patterns, and skips tokens whose value is
        /// empty. Before TokenizeText has run, only a non-empty Name can match.
        /// </summary>
        public bool HasToken(string text)
        {
            var tokenList = _tokenDictionary.Values.ToList();
            foreach (var replacementToken in tokenList)
            {
                if (!String.IsNullOrEmpty(replacementToken.Value) && text.Contains(replacementToken.Value))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Filters out empty values first and then does the same substring test, so it gives the
        /// same answer as HasToken.
        /// </summary>
        public bool HasTokenWithValue(string text)
        {
            var tokenList = _tokenDictionary.Values.Where(x => !String.IsNullOrEmpty(x.Value)).ToList();
            foreach (var replacementToken in tokenList)
            {
                if (text.Contains(replacementToken.Value))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// A name that is already registered is ignored, so the first registration wins and the
        /// constructor's tokens cannot be overridden.
        /// </summary>
        public void AddToken(string name, string token, string value = "")
        {
            if (!_tokenDictionary.ContainsKey(name))
            {
                _tokenDictionary.Add(name, new ReplacementToken(name, token, value));
            }
        }

        /// <summary>
        /// Each replaced placeholder becomes a 32-character lowercase hex identifier, and
        /// usedStreams maps that identifier to the stream it stands for.
        /// </summary>
        public string TokenizeImages(string text, out Dictionary<string, Stream> usedStreams)
        {
            usedStreams = new Dictionary<string, Stream>();

            // Possible handling:
            // %param:NAME% -> replace with parameter guid
            // {TOKEN} -> get stream from keys.Contains("{TOKEN}")

            if (String.IsNullOrEmpty(text)) return text;

            var tokenizedText = text;
            string parameterMatchPattern = @"%param[_:](.+?)%";
            // Matches are taken from the original text, but each replacement applies to every
            // occurrence of that exact token text in the working copy.
            foreach (Match match in Regex.Matches(text, parameterMatchPattern))
            {
                if (match.Length == 0 || match.Groups.Count < 2) continue;

                string pattern = match.Value;
                string tokenParamName = match.Groups[1].Value;

                // A parameter with no matching stream is left in the text unchanged.
                if (!_streamList.ContainsKey(tokenParamName)) continue;
                var guid = Guid.NewGuid().ToString().Replace("-", "").ToLower();
                var stream = _streamList[tokenParamName];
                usedStreams[guid] = stream;
                tokenizedText = tokenizedText.Replace(pattern, guid);
            }
            // This second pass runs on the already rewritten text and replaces literal brace keys
            // wherever they occur, for example "{logo}" becoming a fresh identifier.
            var tokenKeys = _streamList.Keys.Where(x => x.Contains("{")).ToList();
            foreach (var key in tokenKeys)
            {
                if (!tokenizedText.Contains(key)) continue;

                var guid = Guid.NewGuid().ToString().Replace("-", "").ToLower();
                var stream = _streamList[key];
                usedStreams[guid] = stream;
                tokenizedText = tokenizedText.Replace(key, guid);
            }
            return tokenizedText;
        }

        /// <summary>
        /// Order matters: brace keys from the parameter map are substituted first, then each
        /// registered token in turn, so inserted values can still be reached by the later time
        /// passes.
        /// </summary>
        public string TokenizeText(string text)
        {
            if (String.IsNullOrEmpty(text)) return text;

            var data = text;
            var tokenList = _tokenDictionary.Values.ToList();
            var tokenKeys = _paramList.Keys.Where(x => x.Contains("{")).ToList(); ;
            foreach (var key in tokenKeys)
            {
                data = data.Replace(key, _paramList[key]);
            }
            foreach (var replacementToken in tokenList)
            {
                // Name uses the value fixed at construction, while the three time tokens are
                // assigned their stamps here before replacing.
                if (replacementToken.Name == "Name")
                {
                    data = data.Replace(replacementToken.Token, replacementToken.Value);
                }
                else if (replacementToken.Name == "Date")
                {
                    replacementToken.Value = _dateStamp;
                    data = data.Replace(replacementToken.Token, replacementToken.Value);
                }
                else if (replacementToken.Name == "Time")
                {
                    replacementToken.Value = _timeStamp;
                    data = data.Replace(replacementToken.Token, replacementToken.Value);
                }
                else if (replacementToken.Name == "SortableTime")
                {
                    replacementToken.Value = _sortableTimeStamp;
                    data = data.Replace(replacementToken.Token, replacementToken.Value);
                }
                else if (replacementToken.Name == "CustomTime")
                {
                    var currentMatchPattern = replacementToken.Token;
                    // Repeats until no match remains, each time formatting the captured text with
                    // the stored time and replacing every copy. For example, "%ts:HH%" becomes the
                    // two-digit hour. A format that DateTime rejects ends the loop and leaves the
                    // remaining custom tokens in place.
                    while (true)
                    {
                        var match = Regex.Match(data, currentMatchPattern);
                        // A failed match has zero length, which ends the loop.
                        if (match == null || match.Length == 0 || match.Groups.Count < 2) break;

                        try
                        {
                            var pattern = match.Groups[0].Value;
                            var formatString = match.Groups[1].Value;
                            var replaceText = _now.ToString(formatString);
                            data = data.Replace(pattern, replaceText);
                        }
                        catch (Exception ex0)
                        {
                            break;
                        }
                    }
                }
                else if (replacementToken.Name == "Parameter")
                {
                    var patternToTokenize = replacementToken.Token;
                    // Matches against the original text, not the working copy, so parameter tokens
                    // produced by earlier substitutions are not expanded.
                    foreach (Match match in Regex.Matches(text, patternToTokenize))
                    {
                        if (match.Length == 0 || match.Groups.Count < 2) continue;

                        string pattern = match.Value;
                        string tokenParamName = match.Groups[1].Value;

                        if (_paramList.ContainsKey(tokenParamName))
                        {
                            string tokenValue = _paramList[tokenParamName];
                            data =  data.Replace(pattern, tokenValue);
                        }
                        else
                        {
                            // An unknown parameter name is removed, whereas TokenizeImages leaves
                            // it in place.
                            data = data.Replace(pattern, String.Empty);
                        }
                    }
                }
            }

            return data;
        }


        /// <summary>
        /// Returns the text with each token swapped for a generated identifier, plus one item per
        /// replacement describing it. A null input gives empty strings and no items.
        /// </summary>
        public ParseTokenResponse ParseTokens(string text)
        {
            var parseResponse = new ParseTokenResponse()
            {
                OriginalText = text ?? String.Empty,
                TokenizedText = text ?? String.Empty,
                Tokens = new List<ParseTokenItem>()
            };

            if (String.IsNullOrEmpty(text)) return parseResponse;

            var tokenizedText = text;
            var tokenList = _tokenDictionary.Values.ToList();
            foreach (var replacementToken in tokenList)
            {
                if (replacementToken.Name == "Name" ||
                    replacementToken.Name == "Date" ||
                    replacementToken.Name == "Time" ||
                    replacementToken.Name == "SortableTime")
                {
                    // The search ignores case, unlike the ordinal replacements in TokenizeText.
                    int index = tokenizedText.IndexOf(replacementToken.Token, StringComparison.CurrentCultureIgnoreCase);
                    while (index >= 0)
                    {
                        var guid = global::ElneNia.Utils.Static.Utility.CreateId();
                        if (replacementToken.Name == "Name")
                        {
                            // The fixed time tokens are recorded as their equivalent "%ts:format%"
                            // forms, using the same formats as the constructor stamps, and Name as
                            // a contact field descriptor.
                            parseResponse.Tokens.Add(new ParseTokenItem() { Type = "contact", Identifier = guid, VariableCode = "{\"field\":\"name\"}" });
                        }
                        else if (replacementToken.Name == "Date")
                        {
                            parseResponse.Tokens.Add(new ParseTokenItem() { Type = "timestamp", Identifier = guid, VariableCode = "%ts:MM-dd-yyyy%" });
                        }
                        else if (replacementToken.Name == "Time")
                        {
                            parseResponse.Tokens.Add(new ParseTokenItem() { Type = "timestamp", Identifier = guid, VariableCode = "%ts:HH-mm-ss%" });
                        }
                        else if (replacementToken.Name == "SortableTime")
                        {
                            parseResponse.Tokens.Add(new ParseTokenItem() { Type = "timestamp", Identifier = guid, VariableCode = "%ts:yyyy-MM-dd HH.mm.ss%" });
                        }
                        tokenizedText = tokenizedText.Substring(0, index) + guid + tokenizedText.Substring(index + replacementToken.Token.Length);
                        // The search resumes one character past the start of the inserted
                        // identifier.
                        index = tokenizedText.IndexOf(replacementToken.Token, index + 1, StringComparison.CurrentCultureIgnoreCase);
                    }
                }
                else if (replacementToken.Name == "CustomTime" ||
                         replacementToken.Name == "Parameter")
                {
                    // Runs on the text after the fixed tokens have been replaced. Going from the
                    // last match to the first keeps earlier match indexes valid, and it also adds
                    // these items in reverse text order.
                    Regex regex = new Regex(replacementToken.Token, RegexOptions.Compiled);
                    MatchCollection matches = regex.Matches(tokenizedText);

                    // Iterate matches from last to first to avoid index shifting
                    for (int i = matches.Count - 1; i >= 0; i--)
                    {
                        Match match = matches[i];
                        var guid = global::ElneNia.Utils.Static.Utility.CreateId();
                        parseResponse.Tokens.Add(new ParseTokenItem()
                        {
                            Type = replacementToken.Name == "CustomTime" ? "timestamp" : "parameter",
                            Identifier = guid,
                            VariableCode = match.Value,
                        });
                        tokenizedText = tokenizedText.Substring(0, match.Index) + guid + tokenizedText.Substring(match.Index + match.Length);
                    }
                }
            }

            // Handle inline JSON tokens like {"mode":"text"} or {"mode":"image"} or {"mode":"screenshot"}
            {
                // Matches brace groups with no nested braces; this runs last, so it sees only text
                // not already turned into identifiers.
                Regex jsonTokenRegex = new Regex(@"\{[^{}]+\}", RegexOptions.Compiled);
                MatchCollection matches = jsonTokenRegex.Matches(tokenizedText);

                for (int i = matches.Count - 1; i >= 0; i--)
                {
                    Match match = matches[i];
                    try
                    {
                        // Content that is not a flat JSON object of string values throws and is
                        // skipped by the catch, leaving it in the text.
                        Dictionary<string, string>? dict = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(match.Value);
                        // A missing mode counts as "none" and is recorded as a cell value.
                        string mode = dict?.GetValueOrDefault("mode", "none");
                        string type = "";
                        if (mode == "screenshot")
                        {
                            type = "screenshot";
                        }
                        else if (mode == "image")
                        {
                            type = "image";
                        }
                        else if (mode == "text" || mode == "none")
                        {
                            type = "cellvalue";
                        }
                        else
                        {
                            // An unrecognised mode is neither recorded nor replaced.
                            continue;
                        }
                        var guid = global::ElneNia.Utils.Static.Utility.CreateId();
                        parseResponse.Tokens.Add(new ParseTokenItem()
                        {
                            Type = type,
                            Identifier = guid,
                            VariableCode = match.Value,
                        });
                        tokenizedText = tokenizedText.Substring(0, match.Index) + guid + tokenizedText.Substring(match.Index + match.Length);
                    }
                    catch (Exception ex0)
                    {
                        continue;
                    }
                }
            }

            parseResponse.TokenizedText = tokenizedText;

            return parseResponse;
        }

        /// <summary>
        /// Expands tokens first, so characters coming from parameter values or custom time formats
        /// are cleaned as well.
        /// </summary>
        public string TokenizeFileName(string text)
        {
            return ReplaceInvalidVariableChars(TokenizeText(text));
        }

        private string ReplaceInvalidVariableChars(string fileName)
        {
            if (String.IsNullOrEmpty(fileName)) return fileName;

            // The invalid set depends on the platform; each invalid character becomes "_", so
            // "a/b" turns into "a_b".
            var invalidChars = Path.GetInvalidFileNameChars();
            return new string(fileName.Select(ch => invalidChars.Contains(ch) ? '_' : ch).ToArray());
        }
    }
}
