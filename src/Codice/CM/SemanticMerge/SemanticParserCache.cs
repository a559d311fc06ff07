/*
 * Keeps one parser per natively supported language and one per external-parser configuration line;
 * each is created on first request and reused afterwards. GetSemanticParser sends Unknown to null,
 * External through the extension's entry in externalparsers.conf, and all other languages to the
 * native cache. CloseExternalParsers ends the runner of each cached IExternalParser and empties
 * both caches, so later requests create fresh parsers. Each cache is guarded by a lock on its own
 * dictionary.
 */
using System.Collections.Generic;

using Codice.Utils;
using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    public class SemanticParserCache
    {
        public static IParser GetSemanticParser(LanguageInfo languageInfo)
        {
            return Get().DoGetSemanticParser(languageInfo);
        }

        public static void CloseExternalParsers()
        {
            Get().DoCloseExternalParsers();
        }

        public static string GetParserPath(string extension)
        {
            // The trimmed entry serves as the cache key and as the input to
            // ParserRunnerInfo.FromConfigurationLine.
            return ConfigurationManager.GetEntry(EXTERNAL_PARSERS_CONF, extension).Trim();
        }

        void DoCloseExternalParsers()
        {
            // Runners end while the lock is held, so no concurrent request can read from or add to
            // this cache meanwhile.
            lock (mSemanticParsers)
            {
                EndExternalParserRunner(mSemanticParsers.Values);
                mSemanticParsers.Clear();
            }

            lock (mSemanticExternalParsers)
            {
                EndExternalParserRunner(mSemanticExternalParsers.Values);
                mSemanticExternalParsers.Clear();
            }
        }

        static void EndExternalParserRunner(IEnumerable<IParser> parsers)
        {
            foreach (IParser parser in parsers)
            {
                IExternalParser externalParser = parser as IExternalParser;

                if (externalParser == null)
                    continue;

                externalParser.EndRunner();
            }
        }

        IParser DoGetSemanticParser(LanguageInfo languageInfo)
        {
            if (languageInfo.Language == Language.Unknown)
                return null;

            if (languageInfo.Language == Language.External)
                return GetExternalParser(languageInfo.Extension);

            return GetNativelySupportedParser(languageInfo.Language);
        }

        IParser GetExternalParser(string extension)
        {
            lock (mSemanticExternalParsers)
            {
                string key = GetParserPath(extension);

                // An extension with a blank entry gets no parser.
                if (string.IsNullOrEmpty(key))
                    return null;

                IParser result;
                // Extensions with identical configuration lines share one parser.
                if (mSemanticExternalParsers.TryGetValue(key, out result))
                    return result;

                ParserRunnerInfo runnerInfo = ParserRunnerInfo.FromConfigurationLine(key);

                // Cached external parsers always have parser logging disabled.
                result = ParserUtils.InitParser(Language.External, runnerInfo, false);
                mSemanticExternalParsers.Add(key, result);

                return result;
            }
        }

        IParser GetNativelySupportedParser(Language language)
        {
            lock (mSemanticParsers)
            {
                IParser result;
                if (mSemanticParsers.TryGetValue(language, out result))
                    return result;

                result = ParserUtils.InitParser(language);
                mSemanticParsers.Add(language, result);

                return result;
            }
        }

        Dictionary<Language, IParser> mSemanticParsers =
            new Dictionary<Language, IParser>();

        Dictionary<string, IParser> mSemanticExternalParsers =
            new Dictionary<string, IParser>();

        SemanticParserCache() { }

        /// <summary>
        /// The single instance is created on first use and shared by all the static methods.
        /// </summary>
        static SemanticParserCache Get()
        {
            if (mInstance == null)
                mInstance = new SemanticParserCache();

            return mInstance;
        }

        static SemanticParserCache mInstance;

        const string EXTERNAL_PARSERS_CONF = "externalparsers.conf";
    }
}
