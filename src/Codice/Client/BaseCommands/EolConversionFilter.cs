/*
 * Picks the end-of-line conversion for a file from its extension alone. Build creates the filter,
 * reads the default conversion from client configuration, and then loads eolconversion.conf from
 * the install configuration location if that file exists. Each lookup asks the pattern matcher for
 * a value tied to the path's extension. It falls back to the default when no rules file was loaded
 * or no pattern matches.
 */
using System;
using System.IO;

using Codice.Client.BaseCommands.Config;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Matcher;
using Codice.Utils;
using Codice.LogWrapper;

using L10N = Codice.Client.BaseCommands.BaseCommandsLocalization;

namespace Codice.Client.BaseCommands
{
    public class EolConversionFilter
    {
        public static EolConversionFilter Build()
        {
            EolConversionFilter eolFilter = new EolConversionFilter();
            eolFilter.Initialize();
            return eolFilter;
        }

        public EolConversion GetEolConversionForExtension(string path)
        {
            // Without a loaded rules file the matcher holds no patterns, so the default is
            // returned without consulting it.
            if (!mbAreRulesDefined)
                return mDefaultEolConversion;

            EolConversion eol;
            if (mPathValueMatcher.TryMatchValueForExtension(
                    Path.GetExtension(path), out eol))
                return eol;

            return mDefaultEolConversion;
        }

        void Initialize()
        {
            mPathValueMatcher = new PathValueMatcher<EolConversion>(Parser);

            mDefaultEolConversion = ClientConfig.Get().GetAutoEolConversion();

            LoadUserConfiguration();
        }

        void LoadUserConfiguration()
        {
            string fileConf = WorkspaceFilter.GetInstallConfigurationFile(EOL_FILE_NAME);
            LoadConfigurationFile(fileConf);
        }

        void LoadConfigurationFile(string confFilePath)
        {
            if (!File.Exists(confFilePath))
                return;

            mPathValueMatcher.LoadPatternsFile(confFilePath);
            // This is set only after a load call, so a missing file leaves every lookup on the
            // default.
            mbAreRulesDefined = true;
        }

        bool mbAreRulesDefined;

        PathValueMatcher<EolConversion> mPathValueMatcher;
        EolConversion mDefaultEolConversion;
        const string EOL_FILE_NAME = "eolconversion.conf";
        static readonly ILog mLog = LogManager.GetLogger("EolFilter");

        static readonly PathValueSpaceLineParser<EolConversion> Parser =
            new PathValueSpaceLineParser<EolConversion>(new EolConversionValueParser());

        class EolConversionValueParser : ITryParsePathValue<EolConversion>
        {
            bool ITryParsePathValue<EolConversion>.TryParse(
                ReadOnlySpan<char> valueSpan,
                out EolConversion value)
            {
                // Matching ignores case, so a member name written in any case parses; anything
                // else is logged as a warning and reported as unparsed.
                if (Enum.TryParse<EolConversion>(valueSpan, true, out value))
                    return true;
                mLog.WarnFormat("Invalid EOL value: {0}", valueSpan.ToString());
                return false;
            }
        }
    }
}
