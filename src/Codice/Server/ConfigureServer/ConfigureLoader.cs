/*
 * Runs the server's configure command. It checks that the server and network config files can be
 * written, then initializes configuration and localization. It builds settings either by prompting
 * on the console or from command-line arguments, and saves them. Both paths start from the stored
 * server config data, or a new one when none can be read, and fill a private ConfigurationInfo
 * that SaveServerConfiguration writes out. GetSecurityConfig is a separate entry point: it asks
 * only for a working mode and prints the resulting security config, and like Configure it returns
 * 0 on success.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.CM.ConfigureHelper;
using Codice.CM.Server;
using Codice.CM.Server.UpProvider;
using Codice.Client.Common;

namespace Codice.Server.ConfigureServer
{
    public static class ConfigureLoader
    {
        /// <summary>
        /// Returns 0 on success or after showing help. Returns -1 when a file cannot be written,
        /// config cannot be initialized, arguments are rejected, or any step throws; errors are
        /// printed with the localized Error prefix.
        /// </summary>
        public static int Configure(string[] args)
        {
            try
            {
                if (!CanWriteConfiguration())
                    return (-1);

                // Runs before InitLocalization, which reads the language through ServerConf.Get().
                if (!InitConfigFiles())
                    return (-1);

                InitLocalization();

                if (ConfigureHelper.IsHelpArgument(args))
                {
                    ShowHelp();
                    return (0);
                }

                // A config that cannot be read yields null, so a fresh ServerConfigData is used
                // and both paths can fill it in place.
                ServerConfigData serverConfigData = GetCurrentServerConfigData();

                if (serverConfigData == null)
                    serverConfigData = new ServerConfigData();

                // Fewer than three raw arguments selects the interactive wizard, e.g. no arguments
                // or a single flag. Three or more are parsed by GetConfigFromCla.
                ConfigurationInfo configurationInfo = 
                    args.Length < MIN_CONFIGURE_CLA_REQUIRED_ARGS ?
                    GetInteractiveConfiguration(args, serverConfigData) :
                    GetConfigFromCla(args, serverConfigData);

                // Only GetConfigFromCla returns null, and only after rejecting its input; nothing
                // is saved in that case.
                if (configurationInfo == null)
                    return (-1);

                SaveServerConfiguration(configurationInfo);
            }
            catch (Exception e)
            {
                Console.WriteLine(ConfigureServerLocalization.GetString(ConfigureServerLocalization.Name.Error) + e.Message);
                return (-1);
            }
            return (0);
        }

        /// <summary>
        /// Prints the security config for a working mode asked on the console, offering the modes
        /// for Edition.Enterprise. Returns 0 on success and 1 after printing any error.
        /// </summary>
        public static int GetSecurityConfig(string[] args)
        {
            try
            {
                // Its questions are the server's, in the server's language, as configure asks them.
                InitLocalization();

                IConsoleReader consoleReader = ReadersFactory.GetConsoleReader();

                string workingMode = ConfigureHelper.GetWorkingMode(Edition.Enterprise, consoleReader);

                string securityConfig = ConfigureHelper.GetServerSecurityConfig(
                    workingMode, consoleReader);

                Console.WriteLine(securityConfig);
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(ConfigureServerLocalization.GetString(
                    ConfigureServerLocalization.Name.Error) + e.Message);
            }
            return 1;
        }

        /// <summary>
        /// Both files must be writable; the network file is checked only when the server file
        /// passes.
        /// </summary>
        static bool CanWriteConfiguration()
        {
            return
                CanWriteConfigurationFile(ConfigFiles.DefaultServerConfigFile) &&
                CanWriteConfigurationFile(ConfigFiles.DefaultNetworkConfigFile);
        }

        /// <summary>
        /// OpenOrCreate creates an empty file when none exists. The stream is closed at once
        /// because only the write check matters. Any failure is printed and reported as false.
        /// </summary>
        static bool CanWriteConfigurationFile(string configFile)
        {
            try
            {
                File.Open(configFile, FileMode.OpenOrCreate, FileAccess.Write).Close();
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(ConfigureServerLocalization.GetString(ConfigureServerLocalization.Name.Error) + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Only CmException becomes null; other exceptions reach Configure's handler, which returns
        /// -1.
        /// </summary>
        static ServerConfigData GetCurrentServerConfigData()
        {
            try
            {
                ServerConf serverConf = ServerConf.Get();
                return serverConf.GetServerConfigData();
            }
            catch (CmException)
            {
                return null;
            }
        }

        /// <summary>
        /// Walks the console wizard: license edition (asked only when no license file exists),
        /// server settings, an optional license token, then warnings and a success message. The
        /// ServerConfigData passed in is filled in place and stored in the result.
        /// </summary>
        static ConfigurationInfo GetInteractiveConfiguration(
            string[] args,
            ServerConfigData serverConfigData)
        {
            IConsoleReader consoleReader = ReadersFactory.GetConsoleReader();

            ConfigurationInfo configInfo = new ConfigurationInfo();
            bool bAuthModeChanged = false;

            LicenseData licenseData = LicenseHelper.GetLicenseFromFile();
            configInfo.bMustConfigureEdition = (licenseData == null);
            configInfo.LicenseEdition = (licenseData == null) ?
                InteractiveConfiguration.GetLicenseEdition(consoleReader) :
                (Edition)licenseData.Edition;

            configInfo.ServerConfig = InteractiveConfiguration.GetConfiguration(
                consoleReader,
                serverConfigData,
                ref configInfo.Port,
                ref configInfo.SslPort,
                ref bAuthModeChanged,
                configInfo.LicenseEdition);

            ConfigureHelper.WriteSeparator();

            string license = ConfigureHelper.GetLicenseToken(consoleReader);
            // A null token skips license handling; an empty one deletes the stored token (see
            // ProcessLicenseToken).
            if (license != null)
                ProcessLicenseToken(license);

            // Warns without stopping when UPWorkingMode is chosen but the users file holds no
            // users.
            if (configInfo.ServerConfig.WorkingMode == SEIDWorkingMode.UPWorkingMode.ToString() &&
                ManageUser.UsersAreEmpty(ProviderConfiguration.GetUsersFile()))
            {
                Console.WriteLine(ConfigureServerLocalization.GetString(
                    ConfigureServerLocalization.Name.UpWorkingModeEmptyUserList));
                Console.WriteLine(Environment.NewLine);
            }

            if (bAuthModeChanged)
            {
                Console.WriteLine(ConfigureServerLocalization.GetString(
                    ConfigureServerLocalization.Name.AuthModeChanged));
                Console.WriteLine(ConfigureServerLocalization.GetString(
                    ConfigureServerLocalization.Name.RestartServer));
            }

            string sServerMessage = ConfigureServerLocalization.GetString(
                ConfigureServerLocalization.Name.ServerConfigurationSuccess);

            // Appends the press-Enter prompt only when the caller passed that argument; this
            // method does not read the key itself.
            if (ConfigureHelper.IsShowEnterMessageArgumentPresent(args))
                sServerMessage += ConfigureServerLocalization.GetString(
                    ConfigureServerLocalization.Name.PressEnterToContinue);

            Console.WriteLine(sServerMessage);

            return configInfo;
        }

        /// <summary>
        /// An already stored server name overrides the one in the new config, and any error reading
        /// it is ignored so saving still proceeds. A trial license file is written only when no
        /// license was found while gathering the settings.
        /// </summary>
        static void SaveServerConfiguration(ConfigurationInfo configuration)
        {
            try
            {
                if (ServerConf.Get().IsServerNameSet())
                    configuration.ServerConfig.ServerName = ServerConf.Get().GetServerName();
            }
            catch (Exception) { }

            if (configuration.bMustConfigureEdition)
                WriteLicenseFile(configuration.LicenseEdition);

            ServerConfWriter.SaveConfig(
                configuration.ServerConfig,
                configuration.Port,
                configuration.SslPort);
        }

        /// <summary>
        /// An empty string removes the stored token and any other value replaces it; the one caller
        /// filters out null.
        /// </summary>
        static void ProcessLicenseToken(string token)
        {
            if (token == string.Empty)
            {
                LicenseHelper.DeleteLicenseToken();
                return;
            }

            LicenseHelper.WriteLicenseToken(token);
        }

        static bool InitConfigFiles()
        {
            try
            {
                ServerConf.InitializeConfiguration();
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(ConfigureServerLocalization.GetString(
                    ConfigureServerLocalization.Name.Error) + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads the configured language, using an empty string when the config cannot be read. The
        /// same value goes to every localization layer so all messages share one language; empty
        /// makes this command's own messages fall back to English.
        /// </summary>
        static void InitLocalization()
        {
            string language = null;
            try
            {
                language = ServerConf.Get().GetLanguage();
            }
            catch
            {
                language = string.Empty;
            }

            Localization.Init(language);
            ConfigureHelperLocalization.InitForServer();
            ConfigureHelperLocalization.SetLanguage(language);

            ConfigureServerLocalization.SetLanguage(language);
        }

        /// <summary>
        /// Prints usage, port help, each available culture as id and name, the Enterprise working
        /// modes, LDAP options, the two LDAP server types and an example. Everything is localized
        /// except the type names.
        /// </summary>
        static void ShowHelp()
        {
            Console.WriteLine();
            Console.WriteLine(ConfigureServerLocalization.GetString(
                ConfigureServerLocalization.Name.Usage));
            Console.WriteLine(ConfigureServerLocalization.GetString(
                ConfigureServerLocalization.Name.PortHelp));
            Console.WriteLine();

            Console.WriteLine(ConfigureServerLocalization.GetString(
                ConfigureServerLocalization.Name.AvailableCultures));
            foreach (string culture in Localization.GetAvailableCultures())
            {
                Console.WriteLine("      {0} ({1})",
                    Localization.GetCultureId(culture), culture);
            }
            Console.WriteLine();

            Console.WriteLine(ConfigureServerLocalization.GetString(
                ConfigureServerLocalization.Name.AvailableWorkingModes));
            foreach (string workingMode in ConfigureHelper.ListWorkingModes(Edition.Enterprise))
            {
                Console.WriteLine("      {0}", workingMode);
            }
            Console.WriteLine();

            Console.WriteLine(ConfigureServerLocalization.GetString(
                ConfigureServerLocalization.Name.LdapParameters));
            Console.WriteLine();

            Console.WriteLine(ConfigureServerLocalization.GetString(
                ConfigureServerLocalization.Name.AvailableServerTypes));
            Console.WriteLine("      activedirectory");
            Console.WriteLine("      LDAP");
            Console.WriteLine();

            Console.WriteLine(ConfigureServerLocalization.GetString(
                ConfigureServerLocalization.Name.Example));
            Console.WriteLine();

            Console.WriteLine(ConfigureServerLocalization.GetString(
                ConfigureServerLocalization.Name.HelpExample));
        }

        /// <summary>
        /// Chooses built-in trial license data: Enterprise data for Enterprise, Team data for any
        /// other edition.
        /// </summary>
        static void WriteLicenseFile(Edition edition)
        {
            byte[] data = edition == Edition.Enterprise ?
                BuiltInTrialLicense.GetEnterpriseLicenseData() : BuiltInTrialLicense.GetTeamLicenseData();

            LicenseHelper.WriteLicenseFile(data);
        }

        /// <summary>
        /// Parses the options and checks their count. Then validates common parameters and ports
        /// before copying language, working mode and security settings onto the loaded config.
        /// Returns null after any failed check or exception, printing a message here for a wrong
        /// count or an exception.
        /// </summary>
        static ConfigurationInfo GetConfigFromCla(
            string[] cliArgs, ServerConfigData serverConfigData)
        {
            try
            {
                ConfigurationInfo configuration = new ConfigurationInfo();

                ConfigureArgs configureParameters = ConfigureArgs.BuildFromCla(cliArgs);

                bool bIsLicenseArgSpecified = configureParameters.Get("license") != null;
                string sslPort = configureParameters.Get("sslport");
                bool bIsSslPortArgSpecified = sslPort != null;

                if (!AreParamentsNumberValid(
                    bIsLicenseArgSpecified, bIsSslPortArgSpecified, configureParameters.Count))
                {
                    Console.WriteLine(ConfigureServerLocalization.GetString(
                        ConfigureServerLocalization.Name.WrongParameterNumber));
                    return null;
                }

                // With no license file and no auto-renewal, the edition defaults to Enterprise
                // unless the license option names one. A trial license file is then written on
                // save.
                if (!IsLicenseAlreadyConfigured())
                {
                    configuration.bMustConfigureEdition = true;
                    configuration.LicenseEdition = bIsLicenseArgSpecified ?
                        ConfigureHelper.GetEdition(configureParameters.Get("license")) : Edition.Enterprise;
                }

                configuration.Port = configureParameters.Get("port");
                if (!ConfigureHelper.CheckCommonParameters(configureParameters) ||
                    !ConfigureHelper.CheckParameter("port", configuration.Port) ||
                    !ConfigureHelper.CheckPort(configuration.Port))
                {
                    return null;
                }

                // sslport is optional; when it is absent SslPort stays null.
                if (bIsSslPortArgSpecified)
                {
                    configuration.SslPort = sslPort;
                    if (!ConfigureHelper.CheckPort(configuration.SslPort))
                    {
                        return null;
                    }
                }

                // Reuses the loaded config object, so settings not assigned below keep their
                // stored values.
                configuration.ServerConfig = serverConfigData;
                configuration.ServerConfig.Language = configureParameters.Get("language");
                configuration.ServerConfig.WorkingMode =
                    ConfigureHelper.GetCleanWorkingMode(configureParameters.Get("workingmode"));
                configuration.ServerConfig.SecurityConfig =
                    ConfigureHelper.GetServerSecurityConfigFromParameters(
                        configureParameters, configuration.ServerConfig.WorkingMode);

                return configuration;
            }
            catch (Exception)
            {
                Console.WriteLine(ConfigureServerLocalization.GetString(
                    ConfigureServerLocalization.Name.ErrorReadingParams));
                return null;
            }
        }

        /// <summary>
        /// An enabled auto-renewal counts as configured even without a license file.
        /// </summary>
        static bool IsLicenseAlreadyConfigured()
        {
            if (LicenseHelper.IsAutoRenewalEnabled())
                return true;

            LicenseData licenseData = LicenseHelper.GetLicenseFromFile();
            return licenseData != null;
        }

        /// <summary>
        /// The option count must exactly match either a plain or an LDAP configuration, and each
        /// optional option given adds one. Example: with license and sslport given, valid counts
        /// are 3+2 = 5 or 9+2 = 11, so a count of 6 is rejected.
        /// </summary>
        static bool AreParamentsNumberValid(
            bool bIsLicenseArgSpecified,
            bool bIsSslPortArgSpecified,
            int totalArgsCount)
        {
            int licenseArgsCount = bIsLicenseArgSpecified ? 1 : 0;
            int sslPortArgsCount = bIsSslPortArgSpecified ? 1 : 0;

            int minArgsCount =
                MIN_CONFIGURE_CLA_REQUIRED_ARGS + licenseArgsCount + sslPortArgsCount;

            int minArgsCountWithLdap =
                MIN_CONFIGURE_CLA_REQUIRED_ARGS_WITH_LDAP + licenseArgsCount + sslPortArgsCount;

            return totalArgsCount == minArgsCount || totalArgsCount == minArgsCountWithLdap;
        }

        /// <summary>
        /// Collects the results of either configuration path for SaveServerConfiguration; ports are
        /// kept as the strings given.
        /// </summary>
        class ConfigurationInfo
        {
            internal ServerConfigData ServerConfig;
            internal string Port;
            internal string SslPort;
            internal bool bMustConfigureEdition;
            internal Edition LicenseEdition;
        }

        /// <summary>
        /// Also the raw argument count at or above which Configure parses arguments instead of
        /// prompting.
        /// </summary>
        const short MIN_CONFIGURE_CLA_REQUIRED_ARGS = 3;
        const short MIN_CONFIGURE_CLA_REQUIRED_ARGS_WITH_LDAP = 9;
    }
}
