/*
 * Drives the server configuration wizard on the console. It asks for language, TCP and SSL ports,
 * working mode and its security settings, plus SAML settings when that mode is chosen. Port
 * prompts show the stored value, or a default when none is stored, and an empty answer keeps it.
 * Results go into the ServerConfigData passed in and into the caller's ref arguments.
 */
using System;

using Codice.CM.Common;
using Codice.CM.ConfigureHelper;
using Codice.CM.Server;
using Codice.Utils;
using Codice.Client.Common;

namespace Codice.Server.ConfigureServer
{
    public class InteractiveConfiguration
    {
        public static Edition GetLicenseEdition(IConsoleReader consoleReader)
        {
            return ConfigureHelper.GetEdition(consoleReader);
        }

        /// <summary>
        /// Fills and returns the same ServerConfigData it receives. The language is applied right
        /// after it is chosen so the remaining prompts appear in it. bAuthModeChanged is only ever
        /// set to true, when a stored working mode differs from the new one; a first setup with no
        /// stored mode leaves it untouched.
        /// </summary>
        public static ServerConfigData GetConfiguration(
            IConsoleReader consoleReader,
            ServerConfigData result,
            ref string port,
            ref string sslPort,
            ref bool bAuthModeChanged,
            Edition licenseEdition)
        {
            Console.WriteLine(ConfigureServerLocalization.GetString(
                ConfigureServerLocalization.Name.ServerConfigurationHeader));

            result.Language = ConfigureHelper.GetLanguage(consoleReader);
            ConfigureServerLocalization.SetLanguage(result.Language);

            ConfigureHelper.WriteSeparator();

            Console.WriteLine(ConfigureServerLocalization.GetString(
                ConfigureServerLocalization.Name.ConfiguringPort));
            port = GetTcpPort(consoleReader);
            sslPort = GetSslPort(consoleReader);

            ConfigureHelper.WriteSeparator();

            string workingMode = ConfigureHelper.GetWorkingMode(licenseEdition, consoleReader);
            if (result.WorkingMode != null && workingMode != result.WorkingMode)
                bAuthModeChanged = true;

            result.WorkingMode = workingMode;
            result.SecurityConfig = ConfigureHelper.GetServerSecurityConfig(result.WorkingMode, consoleReader);

            if (IsSamlWorkingMode(workingMode))
                result.SamlSettings = GetSamlSettings(consoleReader);

            ConfigureHelper.WriteSeparator();

            return result;
        }

        /// <summary>
        /// Example: with stored port 9095, an empty answer returns "9095". With nothing stored, the
        /// default "8087" is offered and kept.
        /// </summary>
        static string GetTcpPort(IConsoleReader consoleReader)
        {
            string currentPort = GetCurrentPortFromConfig();

            string tcpPort = ConfigureHelper.GetValue(
                ConfigureServerLocalization.GetString(ConfigureServerLocalization.Name.ServerWorkingPort,
                    currentPort), true, false, consoleReader);

            if (tcpPort == string.Empty)
                return currentPort;

            return tcpPort;
        }

        static string GetSslPort(IConsoleReader consoleReader)
        {
            string currentSslPort = GetCurrentSslPortFromConfig();

            string sslPort = ConfigureHelper.GetValue(
                ConfigureServerLocalization.GetString(
                    ConfigureServerLocalization.Name.ServerSslWorkingPort,
                    currentSslPort), true, false, consoleReader);

            if (sslPort == string.Empty)
                return currentSslPort;

            return sslPort;
        }

        /// <summary>
        /// A stored number of -1, or any exception reading the config, yields the default; the
        /// value is returned as text for the prompt.
        /// </summary>
        static string GetCurrentPortFromConfig()
        {
            try
            {
                long currentPortNumber = ServerConf.Get().Port.Number;
                if (currentPortNumber == -1)
                    return DEFAULT_PORT;

                return currentPortNumber.ToString();
            }
            catch
            {
                return DEFAULT_PORT;
            }
        }

        /// <summary>
        /// Same fallback rule as the TCP port, using the SSL default.
        /// </summary>
        static string GetCurrentSslPortFromConfig()
        {
            try
            {
                long currentSslPortNumber = ServerConf.Get().SslPort.Number;
                if (currentSslPortNumber == -1)
                    return DEFAULT_SSL_PORT;

                return currentSslPortNumber.ToString();
            }
            catch
            {
                return DEFAULT_SSL_PORT;
            }
        }

        /// <summary>
        /// Parses the mode name into SEIDWorkingMode; a name that does not parse, or null, counts
        /// as not SAML.
        /// </summary>
        static bool IsSamlWorkingMode(string workingMode)
        {
            SEIDWorkingMode seidWorkingMode;
            return Enum.TryParse(workingMode, out seidWorkingMode) &&
                seidWorkingMode == SEIDWorkingMode.SAMLWorkingMode;
        }

        /// <summary>
        /// Asks for each SAML value in turn, all marked required except the session validity. An
        /// empty or non-numeric validity means the default number of days. The client secret is
        /// read as a password and stored only after passing through
        /// CryptoServices.GetCipherPassword.
        /// </summary>
        static SamlSettings GetSamlSettings(IConsoleReader consoleReader)
        {
            string signOnUrl = ConfigureHelper.GetValue(
                ConfigureHelperLocalization.GetString(ConfigureHelperLocalization.Name.SamlSignInUrl),
                isOptional: false,
                isPassword: false,
                consoleReader);

            string idPMetadata = ConfigureHelper.GetValue(
                ConfigureHelperLocalization.GetString(ConfigureHelperLocalization.Name.SamlIdPMetadata),
                isOptional: false,
                isPassword: false,
                consoleReader);

            string issuer = ConfigureHelper.GetValue(
                ConfigureHelperLocalization.GetString(ConfigureHelperLocalization.Name.SamlIssuer),
                isOptional: false,
                isPassword: false,
                consoleReader);

            string sessionValidity = ConfigureHelper.GetValue(
                ConfigureHelperLocalization.GetString(ConfigureHelperLocalization.Name.SamlAbsoluteSessionValidityInDays),
                isOptional: true,
                isPassword: false,
                consoleReader);

            string graphApiTenantId = ConfigureHelper.GetValue(
                ConfigureHelperLocalization.GetString(ConfigureHelperLocalization.Name.SamlGraphApiTenantId),
                isOptional: false,
                isPassword: false,
                consoleReader);

            string graphApiClientId = ConfigureHelper.GetValue(
                ConfigureHelperLocalization.GetString(ConfigureHelperLocalization.Name.SamlGraphApiClientId),
                isOptional: false,
                isPassword: false,
                consoleReader);

            string graphApiClientSecret = ConfigureHelper.GetValue(
                ConfigureHelperLocalization.GetString(ConfigureHelperLocalization.Name.SamlGraphApiClientSecret),
                isOptional: false,
                isPassword: true,
                consoleReader);

            return new SamlSettings()
            {
                IdPMetadata = idPMetadata,
                Issuer = issuer,
                SignOnUrl = signOnUrl,
                GraphApiTenantId = graphApiTenantId,
                GraphApiClientId = graphApiClientId,
                GraphApiClientSecret = CryptoServices.GetCipherPassword(graphApiClientSecret),
                AbsoluteSessionValidityInDays = int.TryParse(sessionValidity, out var sessionValidityInDays) 
                    ? sessionValidityInDays : ABSOLUTE_SESSION_VALIDITY_IN_DAYS
            };
        }

        /// <summary>
        /// Applied when the validity answer does not parse as an int, e.g. blank or "two".
        /// </summary>
        public const int ABSOLUTE_SESSION_VALIDITY_IN_DAYS = 14;
        /// <summary>
        /// Offered when no port is stored; kept as text because the prompts and ConfigurationInfo
        /// handle ports as strings.
        /// </summary>
        const string DEFAULT_PORT = "8087";
        const string DEFAULT_SSL_PORT = "8088";
    }
}
