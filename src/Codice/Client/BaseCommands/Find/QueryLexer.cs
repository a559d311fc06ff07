/*
 * Splits a find query into tokens for QueryParser. The ANTLR Lexer base class calls mTokens once
 * per token; mTokens picks the kind from the first character, consumes the token's characters and
 * sets state.type, and the base class builds the token from what was consumed. Keywords are read
 * as words first and then looked up in mKeywords, so a keyword is recognised only when it is the
 * whole word.
 */
using System;
using System.Collections.Generic;

using Antlr.Runtime;

namespace Codice.Client.BaseCommands.Find
{
    /// <summary>
    /// Tokens of a find query: keywords (any case), words, integers, quoted strings ('...' or
    /// "..."), comparison operators, parentheses and commas. Whitespace is skipped. A character
    /// that starts no token, or a string left open, becomes an INVALID token that the parser
    /// reports.
    /// </summary>
    public class QueryLexer : Lexer
    {
        /// <summary>
        /// Token types start at 4 because ANTLR keeps the lower numbers for its own types.
        /// QueryParser.MatchName takes any type from ON upward as a name, so keywords placed at ON
        /// or above can also be used as field names.
        /// </summary>
        public const int INVALID = 4;
        public const int WORD = 5;
        public const int INT = 6;
        public const int STRING = 7;
        public const int OPERATOR = 8;
        public const int LPAREN = 9;
        public const int RPAREN = 10;
        public const int COMMA = 11;
        public const int FIND = 12;
        public const int WHERE = 13;
        public const int AND = 14;
        public const int OR = 15;
        public const int NOT = 16;
        public const int BETWEEN = 17;
        public const int ON = 18;
        public const int REPOSITORY = 19;
        public const int ORDER = 20;
        public const int BY = 21;
        public const int ASC = 22;
        public const int DESC = 23;
        public const int LIMIT = 24;
        public const int OFFSET = 25;

        public QueryLexer(ICharStream input) : base(input, new RecognizerSharedState())
        {
        }

        public override string GrammarFileName
        {
            get { return "Query.g"; }
        }

        public override void mTokens()
        {
            // LA(1) is the current character; at the end of the input it is -1, which none of the
            // token-start tests below accept.
            int c = input.LA(1);

            if (char.IsWhiteSpace((char)c))
            {
                while (input.LA(1) != CharStreamConstants.EndOfFile &&
                       char.IsWhiteSpace((char)input.LA(1)))
                    input.Consume();

                // Skip makes the base class drop the whole run of whitespace and ask for the next
                // token.
                Skip();
                return;
            }

            if (IsWordStart(c))
            {
                // After the first letter or underscore, a word goes on through letters, digits,
                // underscores and dots, so 'item.name' and 'x1' are each one WORD.
                while (IsWordPart(input.LA(1)))
                    input.Consume();

                // Text is everything consumed since the token started, and its lookup decides
                // between keyword and WORD: 'Where' gives WHERE, while 'whereabouts' gives WORD.
                state.type = GetWordType(Text);
                return;
            }

            // A minus counts only when a digit follows it, so '-12' is one INT, while a lone '-'
            // falls through to INVALID.
            if (IsDigit(c) || (c == '-' && IsDigit(input.LA(2))))
            {
                input.Consume();
                while (IsDigit(input.LA(1)))
                    input.Consume();

                state.type = INT;
                return;
            }

            if (c == '\'' || c == '"')
            {
                input.Consume();
                // The string ends at the next quote of the same kind, so "it's" holds an
                // apostrophe. The closing quote itself cannot be escaped.
                while (input.LA(1) != c && input.LA(1) != CharStreamConstants.EndOfFile)
                    input.Consume();

                // A string left open consumes the rest of the input and becomes a single INVALID
                // token.
                if (input.LA(1) == CharStreamConstants.EndOfFile)
                {
                    state.type = INVALID;
                    return;
                }

                input.Consume();
                state.type = STRING;
                return;
            }

            // Each remaining token starts with this one consumed character, and the switch decides
            // whether a second character belongs to it.
            input.Consume();

            switch (c)
            {
                case '(':
                    state.type = LPAREN;
                    return;
                case ')':
                    state.type = RPAREN;
                    return;
                case ',':
                    state.type = COMMA;
                    return;
                case '=':
                    state.type = OPERATOR;
                    return;
                case '<':
                case '>':
                    // '<' and '>' take a following '=', and '<' also takes a following '>', which
                    // gives <, <=, >, >= and <>.
                    if (input.LA(1) == '=' || (c == '<' && input.LA(1) == '>'))
                        input.Consume();
                    state.type = OPERATOR;
                    return;
                case '!':
                    if (input.LA(1) == '=')
                    {
                        input.Consume();
                        state.type = OPERATOR;
                        return;
                    }
                    // A '!' without '=' ends up INVALID, like any other unrecognised character.
                    // The character is already consumed, so lexing goes on after it.
                    break;
            }

            state.type = INVALID;
        }

        static int GetWordType(string word)
        {
            int result;
            if (mKeywords.TryGetValue(word, out result))
                return result;

            return WORD;
        }

        static bool IsWordStart(int c)
        {
            // The range check keeps the end-of-input value -1 from being cast to a character and
            // tested as a letter.
            return c == '_' || (c > 0 && c < char.MaxValue && char.IsLetter((char)c));
        }

        static bool IsWordPart(int c)
        {
            return IsWordStart(c) || IsDigit(c) || c == '.';
        }

        static bool IsDigit(int c)
        {
            return c >= '0' && c <= '9';
        }

        /// <summary>
        /// The lookup is ordinal and ignores case. like and ilike become OPERATOR tokens, and both
        /// repository and repositories give REPOSITORY.
        /// </summary>
        static readonly Dictionary<string, int> mKeywords =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                { "find", FIND },
                { "where", WHERE },
                { "and", AND },
                { "or", OR },
                { "not", NOT },
                { "between", BETWEEN },
                { "like", OPERATOR },
                { "ilike", OPERATOR },
                { "on", ON },
                { "repository", REPOSITORY },
                { "repositories", REPOSITORY },
                { "order", ORDER },
                { "by", BY },
                { "asc", ASC },
                { "desc", DESC },
                { "limit", LIMIT },
                { "offset", OFFSET },
            };
    }
}
