using Codice.CM.Common;
using Antlr.Runtime;

namespace Codice.Client.BaseCommands.Find
{
    public static class FindQueryParser
    {
        /// <summary>
        /// Auxiliar function for read and apply the semantic analysis.
        /// </summary>
        /// <param name="query"> Query containing the DQL expression.</param>
        /// <param name="customDateFormat"> Date format with which the query is written.</param>
        /// <returns> Returns a <see cref="Codice.CM.Common.Query"/> class.</returns>
        public static Query Parse(string query, string customDateFormat, IUnityOrgResolver unityOrgResolver)
        {
            // Parses first, then runs semantic analysis on the same text; errors from either stage
            // propagate.
            Query qry = Read(query);
            QuerySemanticManager.DoSemanticAnalysis(
                qry, query, customDateFormat, unityOrgResolver);

            return qry;
        }

        /// <summary>
        /// Read a query and generate a <see cref="Codice.CM.Common.Query"/> object.
        /// </summary>
        /// <param name="stringQuery">The string query.</param>
        /// <returns>The query object.</returns>
        public static Query Read(string stringQuery)
        {
            // Lexer, token stream and parser are built fresh per call, so no parser state carries
            // over between queries.
            ANTLRStringStream inputQuery = new ANTLRStringStream(stringQuery);

            QueryLexer queryLexer = new QueryLexer(inputQuery);
            CommonTokenStream tokens = new CommonTokenStream(queryLexer);
            QueryParser queryParser = new QueryParser(tokens);

            try
            {
                Query query = queryParser.query();

                // The parser collects errors as text instead of throwing. Any non-empty error text
                // fails the parse with FIND_PARSER_ERROR.
                if (queryParser.Errors != string.Empty)
                    throw new CmException("FIND_PARSER_ERROR", queryParser.Errors);

                return query;
            }
            catch (System.NullReferenceException)
            {
                throw new CmException("FIND_PARSER_NULL_ERROR");
            }
        }
    }
}
