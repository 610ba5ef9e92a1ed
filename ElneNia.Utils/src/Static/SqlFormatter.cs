/*
 * Pretty-prints T-SQL by running the text through a tokenizer, a parser and a standard formatter
 * set for trailing commas and broken JOIN sections. All three are static instances shared by every
 * call.
 */
using PoorMansTSqlFormatterRedux;
using PoorMansTSqlFormatterRedux.Formatters;
using PoorMansTSqlFormatterRedux.Interfaces;
using PoorMansTSqlFormatterRedux.Parsers;
using PoorMansTSqlFormatterRedux.Tokenizers;

namespace ElneNia.Utils.Static
{
    public class SqlFormatter
    {
        private static ISqlTreeFormatter _formatter =
            new TSqlStandardFormatter
            {
                Options =
                {
                    TrailingCommas = true, BreakJoinOnSections = true
                }
            };

        private static TSqlStandardParser _parser = new TSqlStandardParser();
        private static TSqlStandardTokenizer _tokenizer = new TSqlStandardTokenizer();


        public static string FormatSql(string sql)
        {
            return _formatter.FormatSQLTree(_parser.ParseSQL(_tokenizer.TokenizeSQL(sql)));
        }
    }
}
