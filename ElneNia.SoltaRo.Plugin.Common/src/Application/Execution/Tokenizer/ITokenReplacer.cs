/*
 * Token replacement for text and file names. TokenizeImages also hands back, through its out
 * dictionary, the streams it used, keyed by string.
 */
using System.Collections.Generic;
using System.IO;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Execution.Tokenizer
{
    public interface ITokenReplacer
    {
        string TokenizeText(string text);
        string TokenizeFileName(string name);
        string TokenizeImages(string text, out Dictionary<string, Stream> usedStreams);
        bool ContainsTokens(string impersonateEmail);
    }
}
