// Stand-in for PoorMansTSqlFormatterRedux: the standard T-SQL tokenizer, parser and formatter as
// 001's SqlFormatter calls them, handed on to Microsoft's T-SQL ScriptDom (lexer, parser and script
// generator). Text that ScriptDom cannot parse is handed back as it came.
using System.Collections.Generic;
using System.IO;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using PoorMansTSqlFormatterRedux.Interfaces;

namespace PoorMansTSqlFormatterRedux
{
    /// <summary>The tokens of one SQL text, with the lexer's errors.</summary>
    public class TokenList
    {
        public TokenList(string sql, IList<TSqlParserToken> tokens, IList<ParseError> errors)
        {
            Sql = sql;
            Tokens = tokens;
            Errors = errors;
        }

        public string Sql { get; }
        public IList<TSqlParserToken> Tokens { get; }
        public IList<ParseError> Errors { get; }
    }

    /// <summary>The parsed SQL text; Fragment is null when it did not parse.</summary>
    public class ParseTree
    {
        public ParseTree(string sql, TSqlFragment fragment, IList<ParseError> errors)
        {
            Sql = sql;
            Fragment = fragment;
            Errors = errors;
        }

        public string Sql { get; }
        public TSqlFragment Fragment { get; }
        public IList<ParseError> Errors { get; }
        public bool HasErrors => Fragment == null || Errors.Count > 0;
    }
}

namespace PoorMansTSqlFormatterRedux.Interfaces
{
    public interface ISqlTreeFormatter
    {
        string FormatSQLTree(ParseTree sqlTree);
    }
}

namespace PoorMansTSqlFormatterRedux.Tokenizers
{
    public class TSqlStandardTokenizer
    {
        public TokenList TokenizeSQL(string inputSQL)
        {
            var tokens = new TSql170Parser(true).GetTokenStream(new StringReader(inputSQL ?? string.Empty), out var errors);
            return new TokenList(inputSQL, tokens, errors);
        }
    }
}

namespace PoorMansTSqlFormatterRedux.Parsers
{
    public class TSqlStandardParser
    {
        public ParseTree ParseSQL(TokenList tokenList)
        {
            if (tokenList.Errors.Count > 0)
            {
                return new ParseTree(tokenList.Sql, null, tokenList.Errors);
            }
            var fragment = new TSql170Parser(true).Parse(tokenList.Tokens, out var errors);
            return new ParseTree(tokenList.Sql, fragment, errors);
        }
    }
}

namespace PoorMansTSqlFormatterRedux.Formatters
{
    public class TSqlStandardFormatterOptions
    {
        /// <summary>Commas at the end of a line rather than at the start of the next.</summary>
        public bool TrailingCommas { get; set; }

        /// <summary>The ON condition of a join on a line of its own.</summary>
        public bool BreakJoinOnSections { get; set; }
    }

    public class TSqlStandardFormatter : ISqlTreeFormatter
    {
        public TSqlStandardFormatterOptions Options { get; } = new TSqlStandardFormatterOptions();

        public string FormatSQLTree(ParseTree sqlTree)
        {
            if (sqlTree.HasErrors)
            {
                return sqlTree.Sql;
            }
            var generator = new Sql170ScriptGenerator(new SqlScriptGeneratorOptions
            {
                KeywordCasing = KeywordCasing.Uppercase,
                IndentationSize = 4,
                PreserveComments = true,
                CommaPlacement = Options.TrailingCommas ? CommaPlacement.Trailing : CommaPlacement.Leading,
                NewLineBeforeJoinClause = true,
                NewLineBeforeOnClause = Options.BreakJoinOnSections,
            });
            generator.GenerateScript(sqlTree.Fragment, out var script);
            return script;
        }
    }
}
