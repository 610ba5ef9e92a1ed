/*
 * A set of static helpers whose only shared state is one Random instance used by RandomString.
 * They cover cancellable delays, email checks, ID generation, JSON-based equality, cell addresses,
 * CSV quoting, exception reports, file-name cleanup, file reading, byte-size formatting and
 * HTML-to-text conversion. The HTML conversion is the only multi-method path:
 * ConvertHtmlToPlainText parses with HtmlAgilityPack, then ConvertTo and ConvertContentTo call
 * each other to walk the node tree depth first, writing into one shared TextWriter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using HtmlAgilityPack;

namespace ElneNia.Utils.Static
{
    public static class Utility
    {
        #region Methods

        /// <summary>
        /// Waits delay milliseconds or until either token is cancelled, whichever comes first.
        /// Cancellation and any other exception are swallowed, so the method always completes
        /// normally and callers must check the tokens themselves to learn which happened.
        /// </summary>
        public static async Task DelayWithStoppingTokens(CancellationToken token1, CancellationToken token2, int delay)
        {
            try
            {
                using (CancellationTokenSource linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token1, token2))
                {
                    await Task.Delay(delay, linkedTokenSource.Token);
                }
            }
            catch (Exception)
            {
                // Ignore
            }
        }

        #region Validation

        [System.Diagnostics.DebuggerNonUserCode]
        public static bool IsValidEmail(string emailAddress)
        {
            try
            {
                // The cheap @ check skips the MailAddress parse for obviously bad input;
                // MailAddress then throws FormatException on anything it cannot parse, and the
                // catch turns that into false.
                if (string.IsNullOrEmpty(emailAddress) || !emailAddress.Contains("@")) return false;
                // ReSharper disable once UnusedVariable
                var address = new MailAddress(emailAddress).Address;
                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region System

        public static string GetCodeBasePath()
        {
            // CodeBase is a file URI, so LocalPath converts it to a filesystem path before the
            // directory is taken; the executing assembly is the one that contains this class.
            return Path.GetDirectoryName (new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
        }

        #endregion

        #region Identity

        private static readonly Random random = new Random();

        /// <summary>
        /// Each of the length characters is drawn independently from 36 upper-case letters and
        /// digits, so repeats are possible; length 0 gives an empty string and a negative length
        /// throws from Enumerable.Repeat.
        /// </summary>
        public static string RandomString(int length)
        {
            return new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", length)
                .Select(s => s[random.Next(s.Length)]).ToArray());
        }

        public static string CreateId()
        {
            // By default a Guid formats as 32 lower-case hex digits in hyphenated groups, so
            // removing the hyphens leaves a 32-character id.
            return Guid.NewGuid().ToString().Replace("-", "");
        }

        #endregion
        
        #region Equality / Comparison

        /// <summary>
        /// Two values count as equal when their System.Text.Json output is identical, so only
        /// serialized members count, member order matters, and two nulls match.
        /// </summary>
        public static bool ObjectMatches<T>(this T source, T target)
        {
            var sourceString = JsonSerializer.Serialize<T>(source);
            var targetString = JsonSerializer.Serialize<T>(target);
            return sourceString == targetString;
        }

        #endregion

        /// <summary>
        /// Converts a 1-based column to letters in bijective base 26, which has no zero digit,
        /// hence the decrement before each step. For col 28: dividend 27 gives 27 % 26 = 1, letter
        /// B, then 27 / 26 = 1; the next step gives 0, letter A, and stops, so AB. With row 5 and
        /// absolute set, the result is $AB$5.
        /// </summary>
        public static string GetCellAddress(int row, int col, bool absolute = false)
        {
            var dividend = col;
            var columnName = new StringBuilder();
            
            do
            {
                dividend--;
                columnName.Insert(0, (char)(65 + (dividend % 26)));
                dividend /= 26;
            } while (dividend > 0);

            if (absolute) columnName.Insert(0,"$");
            if (absolute) columnName.Append("$");

            columnName.Append(row);

            return columnName.ToString();
        }

        public static string StringToCSVCell(string str, string delimiter = ",", string quoteChar = "\"")
        {
            if (str == null) return string.Empty;

            // The value is quoted only when it holds the delimiter, the quote character or a line
            // break; otherwise it is returned unchanged.
            if (str.Contains(delimiter) || str.Contains(quoteChar) || str.Contains("\r") || str.Contains("\n"))
            {
                var builder = new StringBuilder();
                builder.Append(quoteChar);
                foreach (var nextChar in str)
                {
                    builder.Append(nextChar);
                    // Only the first character of quoteChar is compared, and each match is
                    // doubled, so with default settings a"b becomes "a""b" once wrapped.
                    if (nextChar == quoteChar[0])
                    {
                        builder.Append(quoteChar);
                    }
                }
                builder.Append(quoteChar);

                return builder.ToString();
            }

            return str;
        }

        public static string MakeErrorDetails(this Exception ex)
        {
            var messageBuilder = new StringBuilder();
            messageBuilder.AppendLine("Error Message: " + ex.Message);

            var stackTraceBuilder = new StringBuilder();

            // limit is checked after each exception is written, so at most 11 exceptions of the
            // inner chain are included, counting 10 down to 0.
            int limit = 10;

            while (ex != null)
            {
                messageBuilder.AppendLine(ex.Message);
                stackTraceBuilder.AppendLine(ex.Message);
                stackTraceBuilder.AppendLine(ex.StackTrace);
                stackTraceBuilder.AppendLine(@"");
                stackTraceBuilder.AppendLine(@"-----------");
                stackTraceBuilder.AppendLine(@"");
                ex = ex.InnerException;
                if (limit-- <= 0) break;
            }

            // The output lists the messages first, then a TRACE heading, then each message with
            // its stack trace, separated by dashed lines.
            messageBuilder.AppendLine();
            messageBuilder.AppendLine("TRACE");

            messageBuilder.AppendLine(stackTraceBuilder.ToString());
            return messageBuilder.ToString();
        }

        public static string MakeValidFilename(string text)
        {
            // Every character that Path.GetInvalidFileNameChars reports for the current platform
            // is replaced with an underscore, one character at a time.
            var replaced = Path.GetInvalidFileNameChars().Aggregate(text, (current, c) => current.Replace(c, '_'));
            text = text.Replace(text, replaced);
            return text;
        }

        public static string ReplaceInvalidVariableChars(string text)
        {
            // Matches the shortest text that follows %ts or %param and ends before the next %,
            // without consuming the markers; for "out_%param a/b%.csv" the match is " a/b".
            var variableRegex = @"(?<=%ts|%param)(.+?)(?=%)";

            foreach (Match found in Regex.Matches(text, variableRegex))
            {
                var replaced = Path.GetInvalidFileNameChars().Aggregate(found.Value, (current, c) => current.Replace(c, '_'));
                // Only text inside markers is cleaned, but string.Replace swaps every occurrence
                // of the matched text anywhere in the string.
                text = text.Replace(found.Value, replaced);                
            }

            return text;
        }

        public static string ReplaceInvalidChars(this string filename)
        {
            // Splitting on each invalid character and joining with _ turns every invalid character
            // into one underscore, so a<>b becomes a__b.
            return string.Join("_", filename.Split(Path.GetInvalidFileNameChars()));
        }

        public static void TryDeleteFile(string fileName)
        {
            // File.Exists guards only against a missing file; Delete can still throw when the file
            // is locked or access is denied.
            if (File.Exists(fileName))
                File.Delete(fileName);
        }

        /// <summary>
        /// Loads the whole file into memory. FileMode.Open throws when the file does not exist, and
        /// the file handle is released before returning. The caller owns the returned stream and
        /// must dispose it.
        /// </summary>
        public static Stream GetStream(string path)
        {
            var memory = new MemoryStream();
            using (var stream = File.Open(path, FileMode.Open))
            {
                stream.CopyTo(memory, true);
            }
            return memory;
        }

        public static string ConvertBytesToHumanReadable(long size)
        {
            // Determine the suffix and readable value
            List<string> suffixes = new List<string>() { "Bytes", "KB", "MB", "GB", "TB" };
            // i is floor(log base 1024 of size), the largest power of 1024 not above size. For
            // 1536 bytes the log is about 1.06, so i = 1 and the result is 1.5 KB. Zero or
            // negative sizes use i = 0 and stay in Bytes.
            int i = size > 0 ? (int)Math.Floor(Math.Log(size) / Math.Log(1024)) : 0;
            // When i points past the suffix list, the first suffix is used instead.
            string suffix = suffixes.ContainsIndex(i) ? suffixes[i] : suffixes.FirstOrDefault();
            return string.Format("{0} {1}", Math.Round(size / Math.Pow(1024, i), 2), suffix);
        }
        
        public static string ConvertHtmlToPlainText(string html)
        {
            // HtmlAgilityPack parses markup leniently; one StringWriter collects the text for the
            // whole walk.
            var doc = new HtmlDocument();
            doc.LoadHtml(html);
            var text = new StringWriter();
            ConvertTo(doc.DocumentNode, text);
            text.Flush();
            return text.ToString();
        }

        private static void ConvertContentTo(HtmlNode node, TextWriter outText)
        {
            foreach(var subnode in node.ChildNodes)
            {
                ConvertTo(subnode, outText);
            }
        }

        /// <summary>
        /// Dispatches on node type: the document and elements recurse into their children, text
        /// nodes are written, and every other node type, such as comments, is dropped.
        /// </summary>
        private static void ConvertTo(HtmlNode node, TextWriter outText)
        {
            switch(node.NodeType)
            {
                default:
                    break;
                case HtmlNodeType.Document:
                    ConvertContentTo(node, outText);
                    break;
                case HtmlNodeType.Text:
                    // script and style must not be output
                    string parentName = node.ParentNode.Name;
                    if ((parentName == "script") || (parentName == "style")) break;

                    // get text
                    string html = ((HtmlTextNode)node).Text;

                    // is it in fact a special closing node output as text?
                    if (HtmlNode.IsOverlappedClosingElement(html)) break;

                    // check the text is meaningful and not a bunch of whitespaces                    
                    if (html.Trim().Length > 0)
                    {
                        outText.Write(HtmlEntity.DeEntitize(html));
                    }
                    break;

                case HtmlNodeType.Element:
                    switch(node.Name)
                    {
                        // A p or br writes a line break before the element's children, so its text
                        // starts on a new line; nothing is written after the closing tag.
                        case "p":
                            // treat paragraphs as crlf
                            outText.Write("\r\n");
                            break;
                        case "br":
                            outText.Write("\r\n");
                            break;
                    }

                    if(node.HasChildNodes)
                    {
                        ConvertContentTo(node, outText);
                    }
                    break;
            }
        }

        #endregion
    }
}
