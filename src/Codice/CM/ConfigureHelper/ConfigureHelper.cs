/*
 * Runs an interactive console setup and its command-line counterpart. The prompt methods print a
 * localized header, read through the supplied IConsoleReader and loop until the answer is
 * acceptable. The parameter checks test named ConfigureArgs values and print a localized message
 * at the first failure. Working modes travel as enum-name strings: an LDAP mode leads to
 * collecting server, port, domain, user, password and type, which are packed into a security
 * config string, and every other mode gets a fixed default string. ConfigureHelperLocalization
 * supplies the prompt and error texts, and GetLanguage resets its cache so that later prompts
 * appear in the chosen language.
 */
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.SEIDInfo;
using Codice.Client.Common;
using Codice.Utils;

namespace Codice.CM.ConfigureHelper
{
    public static class ConfigureHelper
    {
        /// <summary>
        /// Returned unchanged by both security-config builders for every working mode other than
        /// LDAP.
        /// </summary>
        const string DEFAULT_SECURITY_CONFIG = "::389:::";

        /// <summary>
        /// Offers every Edition name as a numbered option and parses the chosen name back. Because
        /// the options come from Enum.GetNames, the parse below never meets an unknown name on this
        /// path.
        /// </summary>
        public static Edition GetEdition(IConsoleReader consoleReader)
        {
            string editionAnswer = GetValidValue(
                ConfigureHelperLocalization.GetString(ConfigureHelperLocalization.Name.ConfiguringEdition),
                ConfigureHelperLocalization.GetString(ConfigureHelperLocalization.Name.ChooseEdition),
                System.Enum.GetNames(typeof(Edition)),
                consoleReader);

            return GetEdition(editionAnswer);
        }

        /// <summary>
        /// The parse ignores case, so "enterprise" and "Enterprise" give the same value; a name
        /// that is not an Edition member makes Enum.Parse throw ArgumentException.
        /// </summary>
        public static Edition GetEdition(string licenseEdition)
        {
            return (Edition)System.Enum.Parse(typeof(Edition), licenseEdition, true);
        }

        public static string GetLanguage(IConsoleReader consoleReader)
        {
            string languageAnswer = GetValidValue(
                ConfigureHelperLocalization.GetString(ConfigureHelperLocalization.Name.ConfiguringLanguage),
                ConfigureHelperLocalization.GetString(ConfigureHelperLocalization.Name.ChooseLanguage),
                Localization.GetAvailableCultures().Cast<string>(),
                consoleReader);

            // The menu shows the entries from GetAvailableCultures, but the value stored and
            // returned is the ID that Localization.GetCultureId derives from the chosen entry.
            string language = Localization.GetCultureId(languageAnswer);

            // Both localization layers are switched before returning, and SetLanguage drops the
            // cached translators, so every prompt after this one is printed in the new language.
            Localization.Init(language);
            ConfigureHelperLocalization.SetLanguage(language);

            return language;
        }

        public static string GetWorkingMode(Edition licenseEdition, IConsoleReader consoleReader)
        {
            string result = GetValidValue(
                ConfigureHelperLocalization.GetString(ConfigureHelperLocalization.Name.ConfiguringWorkingMode),
                ConfigureHelperLocalization.GetString(ConfigureHelperLocalization.Name.ChooseWorkingMode),
                ListWorkingModes(licenseEdition),
                consoleReader);

            // The chosen menu text, e.g. "LDAPWorkingMode (LDAP)", is cut back to the enum name,
            // so callers get "LDAPWorkingMode", the exact spelling GetServerSecurityConfig
            // compares against.
            return GetSeidWorkingModeFromReadableString(result).ToString();
        }

        /// <summary>
        /// Builds menu lines as "EnumName (readable text)" in enum declaration order. SSO, manual
        /// and OIDC modes are never offered, and AD and LDAP are offered only for the Enterprise
        /// edition. Every other member is listed; a member with no readable text shows as "EnumName
        /// ()".
        /// </summary>
        public static IEnumerable<string> ListWorkingModes(Edition licenseEdition)
        {
            List<string> result = new List<string>();

            foreach (SEIDWorkingMode workingMode in System.Enum.GetValues(typeof(SEIDWorkingMode)))
            {
                switch (workingMode)
                {
                    case SEIDWorkingMode.SSOWorkingMode:
                    case SEIDWorkingMode.ManualWorkingMode:
                        // continue moves on to the next enum value, so this mode never reaches
                        // result.Add below.
                        continue;

                    case SEIDWorkingMode.ADWorkingMode:
                    case SEIDWorkingMode.LDAPWorkingMode:
                        if (licenseEdition != Edition.Enterprise)
                            continue;
                        // Only Enterprise licences reach this break, which leaves the switch and
                        // falls through to the Add like the other modes.
                        break;

                    case SEIDWorkingMode.OIDCWorkingMode:
                        continue;
                }

                result.Add(string.Format("{0} ({1})",
                    workingMode, GetReadableSeidWorkingMode(workingMode)));
            }

            return result;
        }

        /// <summary>
        /// Maps a mode to its localized label. A mode not named below, such as ManualWorkingMode,
        /// yields an empty string rather than throwing.
        /// </summary>
        public static string GetReadableSeidWorkingMode(SEIDWorkingMode mode)
        {
            switch (mode)
            {
                case SEIDWorkingMode.NameWorkingMode:
                    return ConfigureHelperLocalization.GetString(
                        ConfigureHelperLocalization.Name.NameWorkingMode);
                case SEIDWorkingMode.NameIDWorkingMode:
                    return ConfigureHelperLocalization.GetString(
                        ConfigureHelperLocalization.Name.NameIdWorkingMode);
                case SEIDWorkingMode.ADWorkingMode:
                    return ConfigureHelperLocalization.GetString(
                        ConfigureHelperLocalization.Name.AdWorkingMode);
                case SEIDWorkingMode.LDAPWorkingMode:
                    return ConfigureHelperLocalization.GetString(
                        ConfigureHelperLocalization.Name.LdapWorkingMode);
                case SEIDWorkingMode.UPWorkingMode:
                    return ConfigureHelperLocalization.GetString(
                        ConfigureHelperLocalization.Name.UpWorkingMode);
                case SEIDWorkingMode.SSOWorkingMode:
                    return ConfigureHelperLocalization.GetString(
                        ConfigureHelperLocalization.Name.SSOWorkingMode);
                case SEIDWorkingMode.OIDCWorkingMode:
                    return ConfigureHelperLocalization.GetString(
                        ConfigureHelperLocalization.Name.OIDCWorkingMode);
                case SEIDWorkingMode.SAMLWorkingMode:
                    return ConfigureHelperLocalization.GetString(
                        ConfigureHelperLocalization.Name.SamlWorkingMode);
                default:
                    return string.Empty;
            }
        }

        public static SEIDWorkingMode GetSeidWorkingModeFromReadableString(string readableString)
        {
            // Only the text before the first space is kept: "UPWorkingMode (User and password)"
            // becomes "UPWorkingMode". A string with no space is parsed whole.
            int indexOfSpace = readableString.IndexOf(' ');
            if (indexOfSpace != -1)
                readableString = readableString.Remove(indexOfSpace);

            // Unlike GetCleanWorkingMode, this parse is case-sensitive, and any failure, including
            // an empty string, quietly yields UPWorkingMode.
            try
            {
                return (SEIDWorkingMode)System.Enum.Parse(typeof(SEIDWorkingMode), readableString);
            }
            catch
            {
                return SEIDWorkingMode.UPWorkingMode;
            }
        }

        /// <summary>
        /// Prints the separator in every case, before the mode check. The comparison is ordinal and
        /// case-sensitive against the enum name, so "ldapworkingmode" gets the default config;
        /// GetWorkingMode and GetCleanWorkingMode both return the exact spelling.
        /// </summary>
        public static string GetServerSecurityConfig(
            string workingMode, IConsoleReader consoleReader)
        {
            WriteSeparator();

            if (!workingMode.Equals(SEIDWorkingMode.LDAPWorkingMode.ToString()))
                return DEFAULT_SECURITY_CONFIG;

            System.Console.WriteLine(ConfigureHelperLocalization.GetString(
                ConfigureHelperLocalization.Name.ConfiguringLdap));

            return GetServerLdapSecurityConfig(consoleReader);
        }

        /// <summary>
        /// The token prompt is optional: pressing Enter at the first read returns an empty string
        /// instead of prompting again.
        /// </summary>
        public static string GetLicenseToken(IConsoleReader consoleReader)
        {
            System.Console.WriteLine(ConfigureHelperLocalization.GetString(
                ConfigureHelperLocalization.Name.ConfiguringLicenseToken));

            return GetValue(ConfigureHelperLocalization.GetString(
                ConfigureHelperLocalization.Name.LicenseToken), true, false, consoleReader);
        }

        /// <summary>
        /// Shows the localized default hint, such as "[Y/n]", after the header and reads exactly
        /// one line with no re-prompt. UserAnsweredYes decides how that line is read.
        /// </summary>
        public static bool GetYesOrNoAnswer(
            string headerMessage, bool bYesIsDefaultAnswer, IConsoleReader consoleReader)
        {
            string options = bYesIsDefaultAnswer ?
                ConfigureHelperLocalization.GetString(
                    ConfigureHelperLocalization.Name.YesOrNoDefaultYes) :
                ConfigureHelperLocalization.GetString(
                    ConfigureHelperLocalization.Name.YesOrNoDefaultNo);

            System.Console.Write("{0} {1}: ", headerMessage, options);

            string answer = consoleReader.ReadLine();

            return UserAnsweredYes(answer, bYesIsDefaultAnswer);
        }

        /// <summary>
        /// Prints each value as a 1-based numbered line and accepts only the exact text of a
        /// number. With three values, "2" returns the second value, while " 2", "02", "4" or the
        /// value's own text print the invalid-option prompt and read again.
        /// </summary>
        static string GetValidValue(
             string headerMessage,
             string message,
             IEnumerable<string> values,
             IConsoleReader consoleReader)
        {
            Dictionary<string, string> validOptions = new Dictionary<string, string>();

            int optionIndex = 1;
            System.Console.WriteLine(headerMessage + ": ");
            foreach (string value in values)
            {
                System.Console.WriteLine("{0}. {1}", optionIndex, value);
                validOptions.Add(optionIndex.ToString(), value);
                optionIndex++;
            }

            System.Console.Write(message + ": ");
            string valueChosen = null;
            // TryGetValue both tests the answer and fetches the choice. The loop ends only on an
            // existing key, so the value returned is always one of the listed values.
            while (!validOptions.TryGetValue(consoleReader.ReadLine(), out valueChosen))
            {
                System.Console.Write(
                    ConfigureHelperLocalization.GetString(
                        ConfigureHelperLocalization.Name.InvalidOption) + message + ": ");
            }
            return valueChosen;
        }

        /// <summary>
        /// isOptional lets only an exact empty string through, and a null read still enters
        /// the retry loop. Passwords are read through ConsoleUtils.ReadPassword, not through
        /// consoleReader.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string GetValue(string message, bool isOptional, bool isPassword,
            IConsoleReader consoleReader)
        {
            System.Console.Write(message + ": ");
            string value = ReadLine(isPassword, consoleReader);

            if (isOptional && value != null && value == string.Empty)
                return string.Empty;

            // A required value, or an optional one whose first read was null, repeats the
            // invalid-value prompt until a non-empty line arrives. On a retry an empty line is
            // rejected even for an optional prompt.
            while (string.IsNullOrEmpty(value))
            {
                System.Console.Write(
                    ConfigureHelperLocalization.GetString(
                        ConfigureHelperLocalization.Name.InvalidValue) + message + ": ");
                value = ReadLine(isPassword, consoleReader);
            }

            return value;
        }

        /// <summary>
        /// IsArgumentPresent compares exactly and with case, so "-H" or "--Help" are not
        /// recognised; a match at any position in args counts.
        /// </summary>
        public static bool IsHelpArgument(string[] args)
        {
            string[] queriedValues = new string[] { "--help", "-?", "help", "/?", "-h" };
            return IsArgumentPresent(args, queriedValues);
        }

        public static bool IsShowEnterMessageArgumentPresent(string[] args)
        {
            string[] queriedValues = new string[] { "--showentermessage" };
            return IsArgumentPresent(args, queriedValues);
        }

        public static void WriteSeparator()
        {
            System.Console.WriteLine("\n------------\n");
        }

        /// <summary>
        /// Reads the LDAP values from args as given; presence checks are in CheckCommonParameters.
        /// GetCleanServerType turns "activedirectory" into "ActiveDirectory", and when the type is
        /// missing or unknown it prints a message and returns null.
        /// </summary>
        public static string GetServerSecurityConfigFromParameters(ConfigureArgs args, string workingMode)
        {
            if (!workingMode.Equals(SEIDWorkingMode.LDAPWorkingMode.ToString()))
                return DEFAULT_SECURITY_CONFIG;

            string ldapServer = args.Get("LDAPserver");
            string ldapPort = args.Get("LDAPport");
            string ldapDomain = args.Get("LDAPdomain");
            string ldapUser = args.Get("LDAPuser");
            string ldapPassword = args.Get("LDAPpassword");
            string serverType = GetCleanServerType(args.Get("LDAPservertype"));

            return BuildSecurityConfigString(serverType, ldapServer, ldapPort, ldapUser, ldapPassword, ldapDomain);
        }

        /// <summary>
        /// Passes the password to CreateLdapParametersWithClearPassword as given, whereas
        /// BuildSecurityConfigString first runs the password through
        /// CryptoServices.GetCipherPassword.
        /// </summary>
        public static string BuildLDAPSecurityConfigString(string LDAPuser, string LDAPpassword)
        {
            LdapParameters ldapParameters =
                LdapParameters.CreateLdapParametersWithClearPassword(LDAPuser, LDAPpassword);

            return ConvertLdapParameter.ToSecurityConfigString(ldapParameters);
        }

        public static string BuildSecurityConfigString(
             string LDAPServerType, string LDAPServer, string LDAPPort,
             string LDAPUser, string LDAPPassword, string LDAPDomain)
        {
            // The password is replaced by its GetCipherPassword result before it goes into
            // LdapParameters; every other value is passed through unchanged.
            LdapParameters ldapParameters = new LdapParameters(
                LDAPServerType, LDAPServer, LDAPPort, LDAPUser,
                CryptoServices.GetCipherPassword(LDAPPassword), LDAPDomain);

            return ConvertLdapParameter.ToSecurityConfigString(ldapParameters);
        }

        /// <summary>
        /// Checks in a fixed order and stops at the first failure, so at most one message is
        /// printed: first the language, then the working mode, and, only for an LDAP mode, the LDAP
        /// server parameters. The LDAP comparison ignores case, although GetCleanWorkingMode
        /// already returns the canonical enum name.
        /// </summary>
        public static bool CheckCommonParameters(ConfigureArgs args)
        {
            if (!CheckLanguage(args.Get("language")))
                return false;

            string seidWorkingMode = GetCleanWorkingMode(args.Get("workingmode"));
            if (seidWorkingMode == null)
                return false;

            if (seidWorkingMode.Equals("LDAPWorkingMode", System.StringComparison.InvariantCultureIgnoreCase) &&
                !CheckLDAPServerParameters(args))
                return false;

            return true;
        }

        /// <summary>
        /// For a case-insensitive match, returns the canonical enum name, e.g. "ldapworkingmode"
        /// gives "LDAPWorkingMode". A missing or unknown value prints a message and returns null.
        /// Enum.Parse also accepts numeric strings, so a number returns that member's name, or the
        /// number itself if no member has that value.
        /// </summary>
        public static string GetCleanWorkingMode(string workingMode)
        {
            if (!CheckParameter("workingmode", workingMode))
                return null;

            try
            {
                return System.Enum.Parse(typeof(SEIDWorkingMode), workingMode, true).ToString();
            }
            catch
            {
                System.Console.WriteLine(ConfigureHelperLocalization.GetString(
                    ConfigureHelperLocalization.Name.InvalidWorkingModeConf, workingMode));
                return null;
            }
        }

        /// <summary>
        /// Checks presence only: null or empty prints the not-present message with the parameter
        /// name, and a value made only of whitespace passes.
        /// </summary>
        public static bool CheckParameter(string parameterName, string parameter)
        {
            if (string.IsNullOrEmpty(parameter))
            {
                System.Console.WriteLine(ConfigureHelperLocalization.GetString(
                    ConfigureHelperLocalization.Name.ParameterNotPresent, parameterName));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Accepts integers from 0 through 65535 inclusive. "70000", "-1" or "abc" print the
        /// invalid-port message with the raw text and return false.
        /// </summary>
        public static bool CheckPort(string portStr)
        {
            int port;
            if (int.TryParse(portStr, out port))
            {
                if (port >= 0 && port <= 65535)
                    return true;
            }

            System.Console.WriteLine(ConfigureHelperLocalization.GetString(
                ConfigureHelperLocalization.Name.InvalidPortNumber, portStr));
            return false;
        }

        /// <summary>
        /// Prompts in a fixed order: server, port, domain, user, password, then server type. Only
        /// the port may be left blank, and a blank port falls back to "389". The password goes
        /// through ReadPassword. The type menu returns "ActiveDirectory" or "LDAP", the same
        /// spellings GetCleanServerType produces.
        /// </summary>
        static string GetServerLdapSecurityConfig(IConsoleReader consoleReader)
        {
            string ldapServer = GetValue(ConfigureHelperLocalization.GetString(
                ConfigureHelperLocalization.Name.LdapServer), false, false, consoleReader);
            string ldapPort = GetValue(ConfigureHelperLocalization.GetString(
                ConfigureHelperLocalization.Name.LdapPort), true, false, consoleReader);
            if (string.IsNullOrEmpty(ldapPort))
                ldapPort = "389";

            string ldapDomain = GetValue(ConfigureHelperLocalization.GetString(
                ConfigureHelperLocalization.Name.LdapDomain), false, false, consoleReader);
            string ldapUser = GetValue(ConfigureHelperLocalization.GetString(
                ConfigureHelperLocalization.Name.LdapUser), false, false, consoleReader);
            string ldapPassword = GetValue(ConfigureHelperLocalization.GetString(
                ConfigureHelperLocalization.Name.LdapPassword), false, true, consoleReader);
            string serverType = GetValidValue(
                ConfigureHelperLocalization.GetString(ConfigureHelperLocalization.Name.AvailableLdapTypes),
                ConfigureHelperLocalization.GetString(ConfigureHelperLocalization.Name.ChooseType),
                new string[] {"ActiveDirectory", "LDAP"}, consoleReader);

            return BuildSecurityConfigString(serverType, ldapServer, ldapPort, ldapUser, ldapPassword, ldapDomain);
        }

        /// <summary>
        /// Blank or null input takes the default. Otherwise the reply is lowercased and trimmed and
        /// must equal one entry of the '|'-separated localized list. With "yes|y", " Y " counts as
        /// yes, while "no" and "yess" both count as no, even when yes is the default.
        /// </summary>
        static bool UserAnsweredYes(string answer, bool bYesIsDefaultAnswer)
        {
            if (string.IsNullOrEmpty(answer))
                return bYesIsDefaultAnswer;

            string[] localizedYesAnswers =
                ConfigureHelperLocalization.GetString(ConfigureHelperLocalization.Name.YesAnswers).Split('|');

            string lowerCaseAnswer = answer.ToLowerInvariant().Trim();

            foreach (string localizedYesAnswer in localizedYesAnswers)
                if (localizedYesAnswer == lowerCaseAnswer)
                    return true;

            return false;
        }

        /// <summary>
        /// The server type is checked first, because it is also matched against the two known
        /// types; each remaining LDAP parameter is checked for presence only, the port included.
        /// </summary>
        static bool CheckLDAPServerParameters(ConfigureArgs args)
        {
            string serverType = GetCleanServerType(args.Get("LDAPservertype"));
            if (serverType == null)
                return false;

            if (!CheckParameter("LDAPserver", args.Get("LDAPserver")))
                return false;

            if (!CheckParameter("LDAPport", args.Get("LDAPport")))
                return false;

            if (!CheckParameter("LDAPdomain", args.Get("LDAPdomain")))
                return false;

            if (!CheckParameter("LDAPuser", args.Get("LDAPuser")))
                return false;

            if (!CheckParameter("LDAPpassword", args.Get("LDAPpassword")))
                return false;

            return true;
        }

        /// <summary>
        /// Matches, ignoring case, to one of two canonical spellings: "ldap" or "Ldap" gives
        /// "LDAP". Anything else prints a message and gives null, as does a missing value through
        /// CheckParameter.
        /// </summary>
        static string GetCleanServerType(string typeOfServer)
        {
            if (!CheckParameter("LDAPservertype", typeOfServer))
                return null;

            if (typeOfServer.Equals("activedirectory",
                System.StringComparison.InvariantCultureIgnoreCase))
                return "ActiveDirectory";

            if (typeOfServer.Equals("ldap",
                System.StringComparison.InvariantCultureIgnoreCase))
                return "LDAP";

            System.Console.WriteLine(ConfigureHelperLocalization.GetString(
                ConfigureHelperLocalization.Name.InvalidLdapType, typeOfServer));
            return null;
        }

        /// <summary>
        /// The argument is compared, ignoring case through ToLower, with the ID GetCultureId
        /// derives from each available culture. It is therefore matched against IDs, not against
        /// the culture entries themselves.
        /// </summary>
        static bool CheckLanguage(string language)
        {
            if (!CheckParameter("language", language))
                return false;

            foreach (string culture in Localization.GetAvailableCultures())
            {
                if (Localization.GetCultureId(culture).ToLower().Equals(language.ToLower()))
                    return true;
            }

            System.Console.WriteLine(
                ConfigureHelperLocalization.GetString(
                    ConfigureHelperLocalization.Name.InvalidLanguage, language));
            return false;
        }

        /// <summary>
        /// Compares every argument with every queried value using ordinal equality; an empty args
        /// array gives false.
        /// </summary>
        static bool IsArgumentPresent(string[] realArgs, string[] queriedValues)
        {
            foreach (string arg in realArgs)
            {
                foreach (string val in queriedValues)
                {
                    if (arg == val)
                        return true;
                }
            }
            return false;
        }

        static string ReadLine(bool isPassword, IConsoleReader consoleReader)
        {
            return isPassword ?
                ConsoleUtils.ReadPassword() : consoleReader.ReadLine();
        }
    }

    /// <summary>
    /// Resolves message texts for ConfigureHelper. The texts come from a cached translator built
    /// from a localization file or, after InitForServer, from built-in tables. A missing or empty
    /// translation falls back to the identifier of the Name member.
    /// </summary>
    public static class ConfigureHelperLocalization
    {
        /// <summary>
        /// Members are both translation keys and, when no translation is found, the displayed text,
        /// so renaming a member changes both the lookup and the fallback.
        /// </summary>
        [System.Reflection.Obfuscation(Exclude = true)]
        public enum Name
        {
            ConfiguringLanguage,
            ChooseLanguage,
            YesAnswers,
            YesOrNoDefaultYes,
            YesOrNoDefaultNo,
            ConfiguringEdition,
            ChooseEdition,
            ConfiguringWorkingMode,
            ChooseWorkingMode,
            NameWorkingMode,
            NameIdWorkingMode,
            AdWorkingMode,
            LdapWorkingMode,
            UpWorkingMode,
            SSOWorkingMode,
            ConfiguringLdap,
            ConfiguringSaml,
            ConfiguringUp,
            ConfiguringLicenseToken,
            LicenseToken,
            UpUserName,
            UpPassword,
            LdapServer,
            LdapPort,
            LdapDomain,
            LdapUser,
            LdapPassword,
            MsgError,
            AvailableLdapTypes,
            ChooseType,
            InvalidOption,
            InvalidValue,
            InvalidParameter,
            InvalidLanguage,
            InvalidWorkingModeConf,
            InvalidLdapType,
            ParameterNotPresent,
            NoPortInRemotingFile,
            InvalidPortNumber,
            OIDCWorkingMode,
            SamlWorkingMode,
            SamlIdPMetadata,
            SamlIssuer,
            SamlSignInUrl,
            SamlGraphApiTenantId,
            SamlAbsoluteSessionValidityInDays,
            SamlGraphApiClientId,
            SamlGraphApiClientSecret,
        };

        /// <summary>
        /// Culture ID set by SetLanguage. It is null until then, and the server tables treat null
        /// as English.
        /// </summary>
        static string mLanguage;
        /// <summary>
        /// Set by InitForServer and never cleared in this class; after that, every lookup uses the
        /// built-in tables instead of the localization file.
        /// </summary>
        static bool mIsServer;
        /// <summary>
        /// Built at the first client lookup for mLanguage and then reused; SetLanguage nulls it, so
        /// the next lookup rebuilds it.
        /// </summary>
        static LocalizationTranslator<Name> mTranslator;

        public static void InitForServer()
        {
            mIsServer = true;
        }

        /// <summary>
        /// The server translator is not rebuilt here; it is rebuilt in the new language on its
        /// next use.
        /// </summary>
        public static void SetLanguage(string language)
        {
            mLanguage = language;
            mTranslator = null;
            TranslatorForServer.mTranslatorForServer = null;
        }

        /// <summary>
        /// Formats the localized template with args, e.g. InvalidPortNumber with "70000" gives
        /// "Invalid port number: 70000" in English. A fallback member name has no placeholders, so
        /// the args are then dropped.
        /// </summary>
        public static string GetString(Name name, params object[] args)
        {
            return string.Format(GetString(name), args);
        }

        public static string GetString(Name name)
        {
            string translation = GetTranslation(name);
            if (!string.IsNullOrEmpty(translation))
                return translation;

            return name.ToString();
        }

        static string GetTranslation(Name name)
        {
            if (mIsServer)
                return TranslatorForServer.Get().Translate(name);
            
            // Client lookups load the "configurehelper" localization file for the current
            // mLanguage.
            return
                GetTranslator("configurehelper", mLanguage).Translate(name);
        }

        /// <summary>
        /// fileName and culture matter only on the call that builds the cached translator. Later
        /// calls return that translator whatever the arguments, until SetLanguage clears it.
        /// </summary>
        static LocalizationTranslator<Name> GetTranslator(
            string fileName, string culture)
        {
            if (mTranslator == null)
            {
                mTranslator = LocalizationTranslator<Name>.
                    BuildFromLocalizationFile(fileName, culture);
            }

            return mTranslator;
        }

        /// <summary>
        /// Created on the first Get and reused until SetLanguage clears it.
        /// </summary>
        class TranslatorForServer
        {
            /// <summary>
            /// Keyed by Name. Members without an entry, such as SSOWorkingMode and OIDCWorkingMode
            /// in both tables, translate to an empty string, which GetString turns into the member
            /// name.
            /// </summary>
            Dictionary<Name, string> mTranslations;

            internal static TranslatorForServer mTranslatorForServer;

            internal static TranslatorForServer Get()
            {
                if (mTranslatorForServer == null)
                    mTranslatorForServer = new TranslatorForServer();

                return mTranslatorForServer;
            }

            internal string Translate(Name name)
            {
                string result;
                if (!mTranslations.TryGetValue(name, out result))
                    return string.Empty;

                return result;
            }

            /// <summary>
            /// Picks the table from mLanguage when the instance is built: "es" gives Spanish, and
            /// "en", null or any other value give English. The choice stays fixed for the life of
            /// the instance.
            /// </summary>
            TranslatorForServer()
            {
                switch (mLanguage)
                {
                    case "en":
                        mTranslations = GetEnglishTranslations();
                        break;
                    case "es":
                        mTranslations = GetSpanishTranslations();
                        break;
                    default:
                        mTranslations = GetEnglishTranslations();
                        break;
                }
            }

            /// <summary>
            /// Dictionary.Add throws on a repeated key, so each Name may appear only once per
            /// table; the entries with {0} are the ones GetString(name, args) formats.
            /// </summary>
            static Dictionary<Name, string> GetEnglishTranslations()
            {
                Dictionary<Name, string> translations = new Dictionary<Name, string>();

                translations.Add(Name.ConfiguringLanguage, "Configuring language. These are the available languages");
                translations.Add(Name.ChooseLanguage, "Choose a language (type a number)");
                // UserAnsweredYes splits this on '|' and compares each part with the lowercased
                // reply, so the entries must stay lowercase.
                translations.Add(Name.YesAnswers, "yes|y");
                translations.Add(Name.YesOrNoDefaultYes, "[Y/n]");
                translations.Add(Name.YesOrNoDefaultNo, "[y/N]");

                translations.Add(Name.ConfiguringEdition, "Nimbus VCS comes in two editions: Enterprise for big teams who demand " +
                    "high scalability and Team for groups up to 15 developers. " +
                    "You can learn more about editions in product.example");
                translations.Add(Name.ChooseEdition, "Choose the edition you want to install (type a number)");
                translations.Add(Name.ConfiguringWorkingMode, "Select the users authentication mode. These are the available modes");
                translations.Add(Name.ChooseWorkingMode, "Choose a mode (type a number)");
                translations.Add(Name.NameWorkingMode, "Name");
                translations.Add(Name.NameIdWorkingMode, "Name + ID");
                translations.Add(Name.AdWorkingMode, "Active Directory");
                translations.Add(Name.LdapWorkingMode, "LDAP");
                translations.Add(Name.UpWorkingMode, "User and password");
                translations.Add(Name.ConfiguringLdap, "Configuring LDAP connection...");
                translations.Add(Name.ConfiguringSaml, "Configuring SAML connection...");
                translations.Add(Name.ConfiguringUp, "Configure your credentials:");
                translations.Add(Name.ConfiguringLicenseToken, "Configure autorenewal for subscription licenses:");
                // The skip hint matches GetLicenseToken, whose optional prompt returns an empty
                // string when Enter is pressed at the first read.
                translations.Add(Name.LicenseToken, "License token [Press ENTER to skip]");
                translations.Add(Name.UpUserName, "Username");
                translations.Add(Name.UpPassword, "Password");
                translations.Add(Name.LdapServer, "LDAP server");
                // The bracketed value matches the port that GetServerLdapSecurityConfig
                // substitutes when the answer is blank.
                translations.Add(Name.LdapPort, "LDAP port [389]");
                translations.Add(Name.LdapDomain, "LDAP domain");
                translations.Add(Name.LdapUser, "LDAP user");
                translations.Add(Name.LdapPassword, "LDAP password");
                translations.Add(Name.MsgError, "Error: ");
                translations.Add(Name.AvailableLdapTypes, "Available type of LDAP servers");
                translations.Add(Name.ChooseType, "Type of server (type a number)");
                translations.Add(Name.InvalidOption, "Invalid option. ");
                translations.Add(Name.InvalidValue, "Invalid value. ");
                translations.Add(Name.InvalidParameter, "Invalid parameter: {0}");
                translations.Add(Name.InvalidLanguage, "Invalid language: {0}");
                translations.Add(Name.InvalidWorkingModeConf, "Invalid working mode: {0}");
                translations.Add(Name.InvalidLdapType, "Invalid LDAP server type: {0}");
                translations.Add(Name.ParameterNotPresent, "Parameter {0} is not present or is not valid");
                translations.Add(Name.NoPortInRemotingFile, "There is no port specified in the remoting configuration file");
                translations.Add(Name.InvalidPortNumber, "Invalid port number: {0}");
                translations.Add(Name.SamlWorkingMode, "SAML");
                translations.Add(Name.SamlIdPMetadata, "SAML Authentication - IdP metadata (federation metadata document)");
                translations.Add(Name.SamlIssuer, "SAML Authentication - Application (client) Id");
                translations.Add(Name.SamlSignInUrl, "SAML Authentication - Sign-in URL (SAML-P sign-on endpoint)");
                translations.Add(Name.SamlAbsoluteSessionValidityInDays, "SAML Authentication - Absolute session validity in days [14]");
                translations.Add(Name.SamlGraphApiClientId, "Graph API - Application registration client Id");
                translations.Add(Name.SamlGraphApiTenantId, "Graph API - Application registration tenant Id");
                translations.Add(Name.SamlGraphApiClientSecret, "Graph API - Application registration client secret");

                return translations;
            }

            /// <summary>
            /// Holds the same keys as the English table, so a text missing from it falls back to
            /// the member name in both languages alike.
            /// </summary>
            static Dictionary<Name, string> GetSpanishTranslations()
            {
                Dictionary<Name, string> translations = new Dictionary<Name, string>();

                translations.Add(Name.ConfiguringLanguage, "Configurando el idioma. Éstos son los idiomas disponibles");
                translations.Add(Name.ChooseLanguage, "Seleccione un idioma (teclee un número)");
                // With this table in use, an English "y" or "yes" counts as no.
                translations.Add(Name.YesAnswers, "si|s");
                translations.Add(Name.YesOrNoDefaultYes, "[S/n]");
                translations.Add(Name.YesOrNoDefaultNo, "[s/N]");

                translations.Add(Name.ConfiguringEdition, "Nimbus VCS tiene dos ediciones: Enterprise para equipos grandes que " +
                    "necesitan escalabilidad, y Team para grupos de hasta 15 desarrolladores. Puede obtener más información acerca de las " +
                    "ediciones en product.example");
                translations.Add(Name.ChooseEdition, "Seleccione la edición a instalar (type a number)");
                translations.Add(Name.ConfiguringWorkingMode, "Configurando el modo de seguridad/usuarios. Éstos son los modos disponibles");
                translations.Add(Name.ChooseWorkingMode, "Seleccione un modo (teclee un número)");
                translations.Add(Name.NameWorkingMode, "Nombre");
                translations.Add(Name.NameIdWorkingMode, "Nombre + ID");
                translations.Add(Name.AdWorkingMode, "Active Directory");
                translations.Add(Name.LdapWorkingMode, "LDAP");
                translations.Add(Name.UpWorkingMode, "Usuario y contraseña");
                translations.Add(Name.ConfiguringLdap, "Configurando la conexión con LDAP ...");
                translations.Add(Name.ConfiguringSaml, "Configurando la conexión con SAML ...");
                translations.Add(Name.ConfiguringUp, "Configure sus credenciales:");
                translations.Add(Name.ConfiguringLicenseToken, "Configurando autorenovación para licencias de suscripción");
                translations.Add(Name.LicenseToken, "Token de licencia [Pulse ENTER para omitir]");
                translations.Add(Name.UpUserName, "Usuario");
                translations.Add(Name.UpPassword, "Constraseña");
                translations.Add(Name.LdapServer, "Servidor LDAP");
                translations.Add(Name.LdapPort, "Puerto LDAP [389]");
                translations.Add(Name.LdapDomain, "Dominio LDAP");
                translations.Add(Name.LdapUser, "Nombre de usuario LDAP");
                translations.Add(Name.LdapPassword, "Contraseña LDAP");
                translations.Add(Name.MsgError, "Error: ");
                translations.Add(Name.AvailableLdapTypes, "Tipos de servidor LDAP disponibles");
                translations.Add(Name.ChooseType, "Seleccione su tipo de servidor (teclee un número)");
                translations.Add(Name.InvalidOption, "Opción no válida. ");
                translations.Add(Name.InvalidValue, "Valor no válido. ");
                translations.Add(Name.InvalidParameter, "Parámetro no válido: {0}");
                translations.Add(Name.InvalidLanguage, "Idioma no válido: {0}");
                translations.Add(Name.InvalidWorkingModeConf, "Modo de seguridad/usuarios no válido: {0}");
                translations.Add(Name.InvalidLdapType, "Tipo de servidor LDAP no válido: {0}");
                translations.Add(Name.ParameterNotPresent, "El parámetro {0} no se ha especificado o no es válido");
                translations.Add(Name.NoPortInRemotingFile,
                    "No hay ningún puerto especificado en el fichero de configuración de remoting");
                translations.Add(Name.InvalidPortNumber, "Número de puerto no válido: {0}");
                translations.Add(Name.SamlWorkingMode, "SAML");
                translations.Add(Name.SamlIdPMetadata, "Autenticación SAML - IdP metadatos (documento de metadatos de federación)");
                translations.Add(Name.SamlIssuer, "Autenticación SAML - Id. de aplicación (cliente)");
                translations.Add(Name.SamlSignInUrl, "Autenticación SAML - URL de inicio de sesión (Punto de conexión de inicio de sesión de SAML-P)");
                translations.Add(Name.SamlAbsoluteSessionValidityInDays, "Autenticación SAML - Duración absoluta de la sesión en días [14]");
                translations.Add(Name.SamlGraphApiTenantId, "Graph API - Id. de directorio (inquilino) del registro de aplicación");
                translations.Add(Name.SamlGraphApiClientId, "Graph API - Id. de cliente del registro de aplicación");
                translations.Add(Name.SamlGraphApiClientSecret, "Graph API - Secreto de cliente del registro de aplicación");

                return translations;
            }
        }
    }
}
