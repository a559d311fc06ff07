/*
 * Turns the token stream into a Query by recursive descent. query reads the object name and then
 * one clause at a time. Conditions go down through ParseOr, ParseAnd and ParseUnary to predicates
 * and values, and small Match helpers consume the tokens that are expected. Any helper that meets
 * the wrong token throws a QuerySyntaxException built by Unexpected from the current token; query
 * catches it, keeps its message in mErrors and returns the Query as filled so far. Beyond the
 * token stream, the only state is that message buffer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

using Antlr.Runtime;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Find
{
    /// <summary>
    /// Builds a Query from the tokens of QueryLexer:
    ///   find OBJECT [where CONDITION] [on repository|repositories VALUE[, VALUE...]]
    ///        [order by FIELD [asc|desc]] [limit N [offset N]]
    /// (the clauses after the object in any order). A condition joins predicates with "and"
    /// (binding first) and "or", and takes "not" and parentheses. A predicate is
    /// FIELD OP VALUE, OP one of = != &lt;&gt; &lt; &lt;= &gt; &gt;= like ilike, or
    /// FIELD between VALUE and VALUE. A value is a quoted string, an integer (long) or a word.
    /// Errors don't throw: they are collected in Errors, and parsing stops at the first one.
    /// </summary>
    public class QueryParser : Parser
    {
        public QueryParser(ITokenStream input) : base(input, new RecognizerSharedState())
        {
        }

        public string Errors
        {
            // Empty when the query parsed; otherwise it holds the single message of the error that
            // stopped parsing.
            get { return mErrors.ToString(); }
        }

        public override string GrammarFileName
        {
            get { return "Query.g"; }
        }

        public Query query()
        {
            Query result = new Query();

            try
            {
                Match(QueryLexer.FIND, "find");
                result.ObjectName = MatchName("object type");

                // Clauses are read until the end of input, so any token left over after a clause
                // reaches ParseClause and is reported there.
                while (input.LA(1) != TokenTypes.EndOfFile)
                    ParseClause(result);
            }
            catch (QuerySyntaxException e)
            {
                mErrors.Append(e.Message);
            }

            return result;
        }

        void ParseClause(Query result)
        {
            switch (input.LA(1))
            {
                case QueryLexer.WHERE:
                    // A second where clause is an error, and its message says the end of query was
                    // expected at that token.
                    if (result.Conditions != null)
                        throw Unexpected("end of query");
                    input.Consume();
                    result.Conditions = ParseOr();
                    return;

                case QueryLexer.ON:
                    // A second on clause is rejected in the same way.
                    if (result.Repositories != null)
                        throw Unexpected("end of query");
                    input.Consume();
                    Match(QueryLexer.REPOSITORY, "repository");
                    result.Repositories = ParseRepositories();
                    return;

                // order by, limit and offset may be repeated; each later one overwrites the
                // earlier value.
                case QueryLexer.ORDER:
                    input.Consume();
                    Match(QueryLexer.BY, "by");
                    result.OrderByFieldName = MatchName("field");
                    result.OrderByType = ParseOrderType();
                    return;

                case QueryLexer.LIMIT:
                    input.Consume();
                    result.Limit = MatchUInt();
                    return;

                case QueryLexer.OFFSET:
                    input.Consume();
                    result.Offset = MatchUInt();
                    return;
            }

            throw Unexpected("where, on, order by, limit or end of query");
        }

        ArrayList ParseRepositories()
        {
            ArrayList result = new ArrayList();
            // Every value is stored as text, so a repository written as 42 is kept as "42".
            result.Add(ParseValue().ToString());

            while (input.LA(1) == QueryLexer.COMMA)
            {
                input.Consume();
                result.Add(ParseValue().ToString());
            }

            return result;
        }

        OrderType ParseOrderType()
        {
            if (input.LA(1) == QueryLexer.ASC)
            {
                input.Consume();
                return OrderType.Asc;
            }

            if (input.LA(1) == QueryLexer.DESC)
            {
                input.Consume();
                return OrderType.Desc;
            }

            // Without asc or desc, the order is ascending.
            return OrderType.Asc;
        }

        GenericCondition ParseOr()
        {
            return ParseSequence(QueryLexer.OR, "OR", ParseAnd);
        }

        GenericCondition ParseAnd()
        {
            return ParseSequence(QueryLexer.AND, "AND", ParseUnary);
        }

        /// <summary>
        /// Parses term (op term)* into one flat Condition, whose Operators sit between its
        /// Conditions; a single term is returned unwrapped. For 'a=1 or b=2 and c=3', ParseOr gets
        /// a, then gets Condition[b, c] with [AND] from ParseAnd, and builds Condition[a, that]
        /// with [OR], so and binds first.
        /// </summary>
        GenericCondition ParseSequence(
            int operatorToken, string operatorName, Func<GenericCondition> parseTerm)
        {
            GenericCondition first = parseTerm();

            if (input.LA(1) != operatorToken)
                return first;

            Condition result = new Condition();
            result.Conditions.Add(first);

            while (input.LA(1) == operatorToken)
            {
                input.Consume();
                result.Operators.Add(operatorName);
                result.Conditions.Add(parseTerm());
            }

            return result;
        }

        GenericCondition ParseUnary()
        {
            bool bNegated = false;

            if (input.LA(1) == QueryLexer.NOT)
            {
                input.Consume();
                bNegated = true;
            }

            GenericCondition result;

            if (input.LA(1) == QueryLexer.LPAREN)
            {
                input.Consume();
                result = ParseOr();
                Match(QueryLexer.RPAREN, ")");
                // Marks the inner condition as written in parentheses, so the grouping is kept.
                result = Parented(result);
            }
            else
            {
                result = ParsePredicate();
            }

            if (!bNegated)
                return result;

            // For 'not (not a=1)' the inner predicate is already negated and parented. It is
            // wrapped in a new parented Condition so that setting IsNegated on the wrapper keeps
            // both negations instead of reusing one flag. Only one not is read here, so 'not not
            // a=1' fails in ParsePredicate.
            if (result.IsNegated)
                result = Parented(result);

            result.IsNegated = true;
            return result;
        }

        /// <summary>
        /// For '((a=1))' the inner pair sets IsParented on the predicate, and the outer pair wraps
        /// it in a new Condition, since one flag holds only one level.
        /// </summary>
        static GenericCondition Parented(GenericCondition condition)
        {
            if (!condition.IsParented)
            {
                condition.IsParented = true;
                return condition;
            }

            Condition result = new Condition();
            result.Conditions.Add(condition);
            result.IsParented = true;
            return result;
        }

        Predicate ParsePredicate()
        {
            string field = MatchName("field");

            if (input.LA(1) == QueryLexer.BETWEEN)
            {
                input.Consume();
                object lower = ParseValue();
                // The and of between is the same AND token that joins predicates. Taking it here
                // means 'x between 1 and 2 and y=3' still splits after 2.
                Match(QueryLexer.AND, "and");
                object upper = ParseValue();
                return new Predicate(field, "between", lower, upper);
            }

            if (input.LA(1) != QueryLexer.OPERATOR)
                throw Unexpected("operator");

            // The operator text is read before it is consumed, so its case as typed, such as
            // 'Like', reaches NormalizeOperator.
            string op = input.LT(1).Text;
            input.Consume();

            return new Predicate(field, NormalizeOperator(op), ParseValue(), null);
        }

        static string NormalizeOperator(string op)
        {
            // <> and != give the same predicate. like and ilike are upper-cased because the lexer
            // accepts them in any case. Other operators pass through as typed.
            if (op == "<>")
                return "!=";

            if (op.Equals("like", StringComparison.OrdinalIgnoreCase) ||
                op.Equals("ilike", StringComparison.OrdinalIgnoreCase))
                return op.ToUpperInvariant();

            return op;
        }

        object ParseValue()
        {
            IToken token = input.LT(1);

            switch (token.Type)
            {
                case QueryLexer.STRING:
                    input.Consume();
                    // Drops the enclosing quotes. The lexer gives STRING only for a closed string,
                    // so the text always has at least two characters.
                    return token.Text.Substring(1, token.Text.Length - 2);

                case QueryLexer.INT:
                    input.Consume();
                    // INT text may start with '-', so negative values parse as negative longs.
                    return long.Parse(token.Text);

                case QueryLexer.WORD:
                    input.Consume();
                    return token.Text;
            }

            throw Unexpected("value");
        }

        uint MatchUInt()
        {
            IToken token = input.LT(1);
            uint result;

            // Limit and offset accept 0 up to uint.MaxValue. A negative INT fails TryParse and
            // gets the same error.
            if (token.Type != QueryLexer.INT || !uint.TryParse(token.Text, out result))
                throw Unexpected("positive integer");

            input.Consume();
            return result;
        }

        string MatchName(string expected)
        {
            int type = input.LA(1);

            // Besides WORD, any type from ON upward counts as a name, so fields such as 'order' or
            // 'limit' are allowed. find, where, and, or, not, between, operators and the end of
            // input are refused.
            if (type != QueryLexer.WORD && type < QueryLexer.ON)
                throw Unexpected(expected);

            string result = input.LT(1).Text;
            input.Consume();
            return result;
        }

        void Match(int tokenType, string expected)
        {
            if (input.LA(1) != tokenType)
                throw Unexpected(expected);

            input.Consume();
        }

        QuerySyntaxException Unexpected(string expected)
        {
            IToken token = input.LT(1);

            // For example, 'find branch where' ends right after where and reports 'found end of
            // query, expected field'.
            string found = token.Type == TokenTypes.EndOfFile ?
                "end of query" : string.Format("'{0}'", token.Text);

            return new QuerySyntaxException(string.Format(
                "Syntax error at position {0}: found {1}, expected {2}.",
                token.CharPositionInLine, found, expected));
        }

        /// <summary>
        /// Private, so it never leaves query, which catches it.
        /// </summary>
        class QuerySyntaxException : Exception
        {
            internal QuerySyntaxException(string message) : base(message)
            {
            }
        }

        readonly StringBuilder mErrors = new StringBuilder();
    }
}
