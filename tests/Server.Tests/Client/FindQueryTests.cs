/*
 * Checks the find query grammar. BuildParser chains the ANTLR string stream, lexer and token
 * stream into the parser; each test calls query() and then reads either the parsed Query or the
 * Errors text the parser has collected. Syntax problems are expected in Errors, not as exceptions,
 * since the tests go on after query().
 */
using Antlr.Runtime;

using Codice.Client.BaseCommands.Find;
using Codice.CM.Common;
using Xunit;

namespace Server.Tests.Client
{
    public class FindQueryTests
    {
        [Fact]
        public void QueryIsParsedIntoObjectConditionsRepositoriesAndOrder()
        {
            QueryParser parser = BuildParser(
                "find changeset where branch = 'main' and changesetid between 1 and 20 " +
                "on repositories 'a', 'b' order by date desc limit 10");

            Query query = parser.query();

            // With no errors, Errors is the empty string, not null.
            Assert.Equal(string.Empty, parser.Errors);
            Assert.Equal("changeset", query.ObjectName);
            Assert.Equal(new object[] { "a", "b" }, query.Repositories.ToArray());
            Assert.Equal("date", query.OrderByFieldName);
            Assert.Equal(OrderType.Desc, query.OrderByType);
            Assert.Equal(10u, query.Limit);

            Predicate[] predicates = query.Conditions.GetPredicates();
            Assert.Equal(2, predicates.Length);
            Assert.Equal("branch", predicates[0].FieldName);
            Assert.Equal("=", predicates[0].Operator);
            // The quotes around 'main' are not part of the value.
            Assert.Equal("main", predicates[0].Object1.QueryValue);
            Assert.True(predicates[1].isBetween());
            // The between's upper bound 20 is held in Object2 as a long, so 20L is needed for
            // Assert.Equal to match.
            Assert.Equal(20L, predicates[1].Object2.QueryValue);
        }

        [Fact]
        public void ChangeReviewCommentsAreOrderedByTheirModifiedDate()
        {
            // Unlike the bare parser, Parse resolves the order-by field name to a typed attribute,
            // here the comment's modified date.
            Query query = FindQueryParser.Parse("find changereviewcomment order by modifieddate desc", null, null);

            Assert.Equal(EnumQueryAttributeType.CommentModifiedDate, query.OrderByFieldType);
        }

        [Fact]
        public void SyntaxErrorIsReportedInErrors()
        {
            QueryParser parser = BuildParser("find revision where size >");

            parser.query();

            // The query ends right after the operator, so the missing right-hand value is what the
            // message names.
            Assert.Contains("expected value", parser.Errors);
        }

        [Fact]
        public void UnterminatedStringIsReportedInErrors()
        {
            QueryParser parser = BuildParser("find branch where name = 'main");

            parser.query();

            Assert.NotEqual(string.Empty, parser.Errors);
        }

        static QueryParser BuildParser(string query)
        {
            return new QueryParser(new CommonTokenStream(
                new QueryLexer(new ANTLRStringStream(query))));
        }
    }
}
