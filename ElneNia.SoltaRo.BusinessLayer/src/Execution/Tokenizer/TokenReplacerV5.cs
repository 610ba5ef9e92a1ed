/*
 * Expands variable replacement keys in text for a job. TokenizeText substitutes the job path, an
 * optional repository path and each variable's value, then rewrites markdown links of the form
 * [text](url) as HTML anchors. TokenizeFileName builds on it and makes the result usable as a file
 * name, while TokenizeImages swaps keys for generated ids mapped to streams. All of them walk the
 * same variable list in its given order. For the variable codes shown here, values are filled by
 * ProcessForDistribution or ProcessForContribution, so those must run first or the empty default
 * is inserted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using HtmlAgilityPack;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Tokenizer;
using ElneNia.SoltaRo.Plugin.Common.Application.Variables;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Tokenizer
{
    public class TokenReplacerV5 : ITokenReplacer
    {
        private readonly string _jobPath;
        private readonly List<IVariableCode> _variables;

        private readonly ILogger _logger;

        public TokenReplacerV5(string jobPath, List<IVariableCode> variables, ILogger logger)
        {
            this._jobPath = jobPath;
            this._variables = variables;
            _logger = logger;
        }

        public string TokenizeImages(string text, out Dictionary<string, Stream> usedStreams)
        {
            // The dictionary is created before the empty check, so callers always get a non-null
            // map, which stays empty when nothing is replaced.
            usedStreams = new Dictionary<string, Stream>();

            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            string newText = text;

            foreach (var variable in _variables)
            {
                if (newText.Contains(variable.ReplacementKey))
                {
                    Stream valueStream = variable.GetStream();
                    // A variable without a stream keeps its key in the text. Each variable with a
                    // stream gets a single fresh lowercase id, and Replace puts that id at every
                    // occurrence of its key, so the caller resolves ids back to streams through
                    // usedStreams.
                    if (valueStream != null)
                    {
                        // Create a new entry in dict
                        string streamId = Utility.CreateId().ToLower();
                        usedStreams[streamId] = valueStream;
                        // Replace text with id in token
                        newText = newText.Replace(variable.ReplacementKey, streamId);
                    }
                }
            }

            return newText;
        }

        public bool ContainsTokens(string text)
        {
            foreach (var variable in _variables)
            {
                // Stops at the first variable whose key appears anywhere in the text.
                if (text.Contains(variable.ReplacementKey))
                {
                    return true;
                }
            }

            return false;

        }

        public string TokenizeText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            // Fixed keys are replaced before variables, so a variable value that contains
            // %JobPath% is inserted literally and not expanded.
            text = text.Replace("%JobPath%", this._jobPath);

            // %RepoPath% stays in the text when the constant is empty.
            if(text.Contains("%RepoPath%") && !String.IsNullOrEmpty(Constants.RepoPathForQAUseOnly))
                text = text.Replace("%RepoPath%", Constants.RepoPathForQAUseOnly);

            string newText = text;

            foreach (var variable in _variables)
            {
                // Variables are applied in list order against the growing text, so a value
                // containing a later variable's key is expanded too, while one containing an
                // earlier key is not.
                if (newText.Contains(variable.ReplacementKey))
                {
                    string value = variable.GetValue();
                    newText = newText.Replace(variable.ReplacementKey, value);
                }
            }

            // Markdown links [Hyperlink](link) are parsed out here to become html links.
            try
            {
                if (!string.IsNullOrEmpty(newText))
                {
                    // start begins at -1 so the first search starts at index 0; after a rewrite
                    // the search resumes one past the replaced position.
                    int start = -1;
                    while (true)
                    {

                        start = newText.IndexOf("[", start+1);
                        if (start < 0) break;

                        var termStart = newText.IndexOf("]", start+1);
                        if (termStart < 0) break;

                        // If another opening bracket sits before the closing one, this one is
                        // skipped so the innermost bracket pairs with the ]. In "[a [b](u)" the
                        // scan moves on from index 0 to the bracket at 3.
                        var nextStart = newText.IndexOf("[", start + 1);
                        if (nextStart >= 0 && termStart > nextStart) continue;

                        var brace = newText.IndexOf("(",termStart+1);
                        // When no ( follows this ], no later link can be complete either, so the
                        // scan ends.
                        if (brace < 0) break;

                        // The ( must follow the ] directly, so "[a] (u)" stays as text.
                        if (termStart != brace - 1) continue;

                        var end = newText.IndexOf(")", brace+1);
                        if (end < 0) continue;

                        var display = newText.Substring(1 + start, termStart - (1 + start));
                        var link = newText.Substring(1 + brace, end - (1 + brace));

                        HtmlDocument displayDoc = new();
                        displayDoc.LoadHtml(display);
                        // Loading as HTML and taking InnerText drops any tags in the display text
                        // and keeps only their text.
                        display = displayDoc.DocumentNode.InnerText;

                        HtmlDocument linkDoc = new();
                        linkDoc.LoadHtml(link);
                        // Decoding after extracting the text turns entities such as &amp; into
                        // plain characters, so the single HtmlEncode below yields one level of
                        // encoding: [Report](x?a=1&amp;b=2) becomes <a
                        // href='x?a=1&amp;b=2'>Report</a>.
                        link = WebUtility.HtmlDecode(linkDoc.DocumentNode.InnerText);


                        // The text saved or encoded by HTML doc gets improperly coded as &amp; => &amp;amp;
                        // which causes an improper html in email sent out.
                        // one quick fix is to revert them back to html hyperlink and use &amp; char code.
                        // which goes to <a href='{link}'>{display}</a>       

                        var html = $"<a href='{WebUtility.HtmlEncode(link)}'>{WebUtility.HtmlEncode(display)}</a>";

                        // The whole span from [ through ) is replaced by the anchor.
                        newText = newText.Substring(0, start) + html + newText.Substring(end + 1);
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the text comes back with the links converted up to that point,
                // because newText is only reassigned after each anchor is built.
                _logger.LogError(ex, $"Failed to inspect markdown links in '{newText}'");
            }



            return newText;
        }

        public string TokenizeFileName(string text)
        {
            // Tokenizing first means substituted values and generated anchors are cleaned too, so
            // characters such as < and > from an anchor are replaced on platforms that list them
            // as invalid.
            var newText = TokenizeText(text);

            if (string.IsNullOrEmpty(newText))
            {
                return newText;
            }

            char[] invalidFileNameChars = Path.GetInvalidFileNameChars();

            // Each invalid character becomes one underscore, so the length is kept; on Windows
            // "Q1/Q2: Sales" becomes "Q1_Q2_ Sales".
            char[] filename = newText.Select(ch => Array.Exists(invalidFileNameChars, x => x == ch) ? '_' : ch).ToArray();

            return new string(filename);
        }
    }
}
