/*
 * Converts configuration from the older binaries to the newer format in two steps, and returns 0
 * on success or 1 on failure. The networking step rewrites channels from the remoting file as
 * endpoints in the network config. It moves obsolete tuning values into the server config and
 * renames the remoting file. The logging step rewrites appender type names in the log config. Each
 * step uses a ".old.bkp" backup as its marker: when the backup already exists, the step is treated
 * as done and skipped, so running again is harmless.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using WebAdmin.Configuration.Models;
using Codice.CM.Server;
using Codice.CM.Server.WatchDog;
using Codice.LogWrapper;
using Codice.Utils;

using NetworkConfigurationController = WebAdmin.Configuration.Controllers.Network.NetworkConfiguration;

namespace Codice.CM.Loader.UpgradeConf {
    public static class UpgradeConfFromMonoBinaries {
        /// <summary>
        /// The logging step runs only after the networking step succeeds. A failure in either
        /// returns 1.
        /// </summary>
        internal static int Upgrade(LoaderArguments sargs) {
            ConfigFiles configFiles = new ConfigFiles();


            if (sargs.Exists("--remotingfile")) {
                configFiles.DeprecatedRemotingConfigFile = sargs.GetArgumentValue("--remotingfile");
            }

            // The upgrade is skipped only when all three hold: the remoting file is missing, the
            // edition is neither Cloud nor DVCS, and the platform is not Linux. In any other case
            // it goes on, even with no remoting file, and then parses an empty result.
            if (!File.Exists(configFiles.DeprecatedRemotingConfigFile) &&
                !IsCloudOrDvcs() && !PlatformIdentifier.IsLinux()) {
                Console.WriteLine(
                    $"INFO: File does not exist:[{configFiles.DeprecatedRemotingConfigFile}]. Won't perform any configuration upgrade.");
                return 0;
            }

            if (!NetworkingConfUpgrade.Run(sargs, configFiles)) {
                return 1;
            }

            return !LogConfUpgrade.Run(sargs) ? 1 : 0;
        }
        
        /// <summary>
        /// A failed license check, for example a missing license file, counts as neither edition
        /// instead of stopping the upgrade.
        /// </summary>
        static bool IsCloudOrDvcs() {
            
            try{
                return SecurityManager.License.LicenseFeaturesChecker.IsDvcsEdition() ||
                       SecurityManager.License.LicenseFeaturesChecker.IsCloudEdition();
            }
            catch(Exception ex){
                Console.WriteLine($"WARN: Unable to calculate license type. It is likely the license file does not exist." +
                                  $"So, assuming we're an unconfigured on-prem edition. Error:[{ex.Message}].");
                return false;
            }
        }

        /// <summary>
        /// False when parsing found no file or no content, and also when none of the obsolete
        /// attributes was present.
        /// </summary>
        static bool HasToMigrateRemotingPropsToServerConf(RemotingConf.ObsoleteProperties remotingOldProps) {
            if (remotingOldProps == null) {
                return false;
            }

            return !remotingOldProps.IsEmpty();
        }

        /// <summary>
        /// Returns false only when the move throws. A missing source or an existing backup is
        /// reported and counts as success, so an earlier run's backup is never overwritten.
        /// </summary>
        static bool SafeRenameFile(string confFile, string dstBackupFile) {
            try {
                if (!File.Exists(confFile)) {
                    Console.WriteLine($"Config file NOT renamed, as it doesn't exist. [{confFile}]");
                    return true;
                }

                if (File.Exists(dstBackupFile)) {
                    Console.WriteLine($"Config file NOT renamed, as it was already backed up to [{dstBackupFile}]");
                    return true;
                }

                File.Move(confFile, dstBackupFile);
                Console.WriteLine($"Config file renamed. [{confFile}] ->  [{dstBackupFile}] ");
                return true;
            }
            catch (Exception ex) {
                Console.Error.WriteLine($"Unable to rename file [{confFile}]. {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Creates, or truncates, the file and closes it right away. Any IO error is reported and
        /// turned into false.
        /// </summary>
        static bool SafeCreateTextFile(string filePath) {
            try {
                File.CreateText(filePath).Close();
                return true;
            }
            catch (Exception ex) {
                Console.Error.WriteLine($"Unable to create file [{filePath}]. {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// The backup of the network config marks this migration as done. The network config is
        /// written fresh from the remoting channels, and the remoting file is then renamed out of
        /// the way.
        /// </summary>
        class NetworkingConfUpgrade {
            internal static bool Run(LoaderArguments sargs, ConfigFiles configFiles) {
                string backupFilePathForNetworkConfigFile = configFiles.NetworkConfigFile + CONF_BACKUP_SUFIX;

                // An existing backup means an earlier run already migrated, so nothing is changed.
                if (File.Exists(backupFilePathForNetworkConfigFile)) {
                    Console.WriteLine($"Backup file already exists:[{backupFilePathForNetworkConfigFile}]. Won't perform any further upgrade.");
                    return true;
                }

                // The current network config is moved aside before Save writes a new one. The move
                // must succeed, or the method stops without writing.
                if (File.Exists(configFiles.NetworkConfigFile)) {
                    Console.WriteLine(
                        $"File already exists:[{configFiles.NetworkConfigFile}]. Will be backed up before updating it.");
                    if (!SafeRenameFile(configFiles.NetworkConfigFile, backupFilePathForNetworkConfigFile)) {
                        return false;
                    }
                }

                RemotingConf.ObsoleteProperties obsoleteMonoConfProps;
                // When the remoting file is missing, the port lists are empty and an endpoint list
                // built from them is still saved.
                RemotingConf.ParseResult parseResult = RemotingConf.Parse(
                    configFiles.DeprecatedRemotingConfigFile, out obsoleteMonoConfProps);
                List<Codice.CM.Server.Configuration.NetworkConfiguration.EndPoint> endpoints = NetworkConfigurationController.GetEndpointsFromPorts(parseResult.TcpPorts, parseResult.SslPorts, parseResult.UdtPorts);
                Codice.CM.Server.Configuration.NetworkConfiguration.Save(endpoints, configFiles.NetworkConfigFile);
                Console.WriteLine(
                    $"Networking config migrated.[{configFiles.DeprecatedRemotingConfigFile}] -> [{configFiles.NetworkConfigFile}]");

                // The "--configfile" argument is read here, after the network config is written,
                // because only the property migration below uses it.
                if (sargs.Exists("--configfile")) {
                    configFiles.ServerConfigFile = sargs.GetArgumentValue("--configfile");
                }

                // Obsolete values are moved only if some were found and the server config file
                // already exists. No server config is created here.
                if (HasToMigrateRemotingPropsToServerConf(obsoleteMonoConfProps) &&
                    File.Exists(configFiles.ServerConfigFile)) {
                    RemotingConf.MigrateOldRemotingParameters(obsoleteMonoConfProps, configFiles.ServerConfigFile);
                    Console.WriteLine(
                        $"Some remoting properties were moved to server config file [{configFiles.ServerConfigFile}]");
                }

                // The result of this rename is the result of the whole networking step.
                return SafeRenameFile(
                    configFiles.DeprecatedRemotingConfigFile,
                    configFiles.DeprecatedRemotingConfigFile + CONF_BACKUP_SUFIX);
            }
        }

        public static class LogConfUpgrade {
            /// <summary>
            /// Copies the old log config line by line to the new path and rewrites the appender
            /// type lines. Nothing happens when the source is missing or when the target already
            /// has content.
            /// </summary>
            public static void UpgradeFile(
                 string netFrameworkLogConf, string netCoreLogConf) {
                 if (!File.Exists(netFrameworkLogConf))
                     return;
                
                 if (File.Exists(netCoreLogConf) && new FileInfo(netCoreLogConf).Length > 0)
                     return;
                
                 // The target is created, or emptied, up front, and the StreamWriter below then
                 // overwrites it.
                 if (!SafeCreateTextFile(netCoreLogConf))
                     return;
                
                 string line;
                
                 using (StreamReader r = new StreamReader(netFrameworkLogConf))
                 using (StreamWriter w = new StreamWriter(netCoreLogConf)) {
                     while ((line = r.ReadLine()) != null) {
                         // For example, <appender name="A"
                         // type="Codice.LogWrapper.RollingFileAppender"> becomes <appender
                         // name="A" type="Codice.LogWrapper.RollingFileAppender, plasticd">.
                         if (Regex.IsMatch(line, INTERNAL_FILE_APPENDER_REGEX)) {
                             Match match = Regex.Match(line, INTERNAL_FILE_APPENDER_REGEX);
                             w.WriteLine(
                                 match.Groups["beginning"].ToString() +
                                 match.Groups["appender_suffix"].ToString() +
                                 ", plasticd" + match.Groups["ending"].ToString());
                             continue;
                         }
                
                         // For example, type="Codice.LogWrapper.ConsoleAppender, logwrapper"
                         // becomes type="Codice.LogWrapper.ConsoleAppender, plasticd". A line like
                         // this fails the first pattern, because ", logwrapper" contains a space.
                         if (Regex.IsMatch(line, LOGWRAPPER_ASSEMBLY_APPENDER_REGEX)) {
                             Match match = Regex.Match(line, LOGWRAPPER_ASSEMBLY_APPENDER_REGEX);
                             w.WriteLine(
                                 match.Groups["beginning"].ToString() +
                                 "plasticd" + match.Groups["ending"].ToString());
                             continue;
                         }
                
                         w.WriteLine(line);
                     }
                 }
             }

            /// <summary>
            /// The original log config is moved to the backup name, and a rewritten copy is then
            /// written back under the original name.
            /// </summary>
            internal static bool Run(LoaderArguments sargs) {
                string confFile = GetLogConfFile(sargs);

                if(!File.Exists(confFile)) {
                    Console.WriteLine($"Warning: Log conf file does not exist:[{confFile}]. Won't perform any configuration upgrade.");
                    return true;
                }

                string bkpFile = confFile + CONF_BACKUP_SUFIX;

                if (File.Exists(bkpFile)) {
                    Console.WriteLine($"Backup file already exists:[{bkpFile}]. Won't perform any further upgrade.");
                    return true;
                }

                // If the rename fails, the original file stays in place and the step reports
                // failure.
                if (!SafeRenameFile(confFile, bkpFile)) {
                    return false;
                }

                // Reads from the backup just created and writes the converted text to the now-free
                // original path.
                UpgradeFile(confFile+CONF_BACKUP_SUFIX, confFile);
                Console.WriteLine($"log conf file migrated.[{confFile}]. Old file backed up in [{confFile + CONF_BACKUP_SUFIX}].");
                return true;
            }
            
            /// <summary>
            /// Matches a whole line whose type is a Codice.LogWrapper FileAppender with no assembly
            /// name. Its three named groups are joined back together with ", plasticd" inserted
            /// before the closing quote.
            /// </summary>
            const string INTERNAL_FILE_APPENDER_REGEX =
                "^(?<beginning>\\s*\\<appender\\s*name\\s*=\\s*\"\\S+\"\\s*type\\s*=\\s*\"Codice.LogWrapper.)" +
                "(?<appender_suffix>\\S*FileAppender)" +
                "(?<ending>\"\\s*\\>\\s*)$";
            
            /// <summary>
            /// Matches a whole line whose appender type names the logwrapper assembly. The
            /// assembly_name group is dropped and replaced by "plasticd".
            /// </summary>
            const string LOGWRAPPER_ASSEMBLY_APPENDER_REGEX =
                "^(?<beginning>\\s*\\<appender\\s*name\\s*=\\s*\"\\S+\"\\s*type\\s*=\\s*\"Codice.LogWrapper.\\S*Appender\\s*,\\s*)" +
                "(?<assembly_name>logwrapper)" +
                "(?<ending>\"\\s*\\>\\s*)$";

            /// <summary>
            /// Uses "--logconf" when it is given. Otherwise it uses loader.log.conf in the server
            /// directory.
            /// </summary>
            static string GetLogConfFile(LoaderArguments sargs) {
                if (sargs.Exists("--logconf")) {
                    return sargs.GetArgumentValue("--logconf");
                }

                return Path.Combine(ServerPath.Get(), "loader.log.conf");
            }
        }

        /// <summary>
        /// Added to a config file's path to make its backup name. An existing backup also marks
        /// that file's migration as done.
        /// </summary>
        const string CONF_BACKUP_SUFIX = ".old.bkp";
    }
}
