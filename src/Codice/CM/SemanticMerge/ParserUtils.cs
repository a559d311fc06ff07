/*
 * Creates parsers through ParserFactory and starts or stops their runners. An external parser gets
 * InitRunner when created and EndRunner when disposed; other parsers pass through unchanged. The
 * overloads without runner info pass null and disable parser logging.
 */
using Codice.CM.Common;
using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    public static class ParserUtils
    {
        public static IParser InitParser(Language language)
        {
            return InitParser(language, null, false);
        }

        public static IParser InitParser(Language language, ParserRunnerInfo runnerInfo, bool isParserLogEnabled)
        {
            var parser = ParserFactory.GetParser(language, isParserLogEnabled);
            return InitParser(parser, runnerInfo);
        }

        public static IParser InitParser(IParser parser)
        {
            return InitParser(parser, null);
        }

        public static void DisposeParser(IParser parser)
        {
            // Disposing null or a non-external parser does nothing.
            if (parser == null)
                return;

            if (!BaseExternalParser.IsExternalParser(parser))
                return;

            ((IExternalParser)parser).EndRunner();
        }

        static IParser InitParser(IParser parser, ParserRunnerInfo runnerInfo)
        {
            if (BaseExternalParser.IsExternalParser(parser))
                ((IExternalParser)parser).InitRunner(runnerInfo);

            return parser;
        }
    }
}
