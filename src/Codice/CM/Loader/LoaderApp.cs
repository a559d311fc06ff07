/*
 * Starts the server process from its command line. It either hands a named subcommand to its own
 * tool and returns that tool's exit code, or it loads the configuration, sets up localization,
 * logging and TLS, and then builds and runs the server. Server startup in Run sets up the alert
 * and watchdog channels, the shared buffer pool, thread pool limits, the data layer, license
 * checks, ports and audit logging. It then hands a SystemRunner to one launch mode. In the
 * interactive console mode, lines from standard input go through ProcessCommand until shutdown, an
 * empty line or the runner's end callback. Configuration must be initialized before localization
 * and logging read it, and most later steps read the process-wide ServerConf.Get() object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

using Codice.CM.Daemon;
using Codice.CM.PlasticCacheServer;
using Codice.CM.Server;
using Codice.CM.Server.Alerts;
using Codice.Server.ConfigureServer;
using static Codice.CM.Server.Organizations;
using Codice.LogWrapper;
using Codice.Utils.Buffers;
using Codice.Utils;

using SecurityManager;
using SecurityManager.CheckPerm;
using SecurityManager.License;
using LoaderLocalization = Codice.CM.Loader.LoaderLocalization;
using OrganizationType = Codice.CM.Server.Organizations.Type;
using AdminConsolePwd;
using Codice.CM.Common;
using Codice.CM.Loader.AuthModeTranslator;
using Codice.CM.Daemon.Worker;
using Codice.CM.Server.WatchDog;
using Codice.CM.Loader.Shell;
using Codice.CM.Loader.UriLauncher;
using Codice.CM.Loader.UpgradeConf;
using Codice.CM.Loader.AuthToken;
using Codice.CM.ConfigureHelper;
using Codice.CM.Data;
using Codice.CM.Loader.JetTool;
using Codice.CM.Server.umtool;
using Codice.CM.Loader.JetConvert;
using Codice.Audit;

using PlasticPipe.Server;

namespace Codice.CM.Loader
{
    public static class LoaderApp
    {
        /// <summary>
        /// Logger shared by every method here, including the console command helpers and the
        /// pid-file writer.
        /// </summary>
        static readonly ILog log = LogManager.GetLogger("Daemon");

        /// <summary>
        /// Lock file path handed to DotNetService.Launch only in daemon mode; service mode passes
        /// null instead.
        /// </summary>
        const string PLASTICD_LOCK_FILE = "/tmp/plasticd5.exe.lock";

        public static int Main(string[] args)
        {
            try
            {
                // Recorded before anything else, including the optional --sleep delay, so the
                // start time covers argument parsing and any startup pause.
                SystemRunner.InitTime = Environment.TickCount;

                LoaderArguments largs = new LoaderArguments(args);
                // A non-numeric --sleep value makes Int32.Parse throw, and the catch below turns
                // that into exit code 1.
                SleepFromArgument(largs);
                // The working directory is fixed before any relative config or log path is
                // resolved, for subcommands and server alike.
                AdjustCurrentDirectoryForServiceStartup(largs);
                // Subcommands skip InitConfiguration and InitLocalization, so each tool starts
                // without the server configuration being loaded here.
                if (!String.IsNullOrEmpty(largs.Subcommand))
                {
                    // upgradeconf is handled before logging is configured, so it runs with
                    // whatever logging state exists at this point.
                    if (largs.Subcommand == LoaderSubcommand.UpgradeConf)
                        return UpgradeConfFromMonoBinaries.Upgrade(largs);

                    // The other subcommands get the same logging setup as the server, including
                    // the node name forced from --nodename.
                    ConfigureLogging(largs, "loader.log.conf",
                        GetNodeNameArgValue(largs));
                    return RunSubcommand(largs);
                }
                // A --dbconffile argument is rejected with exit code 1 before any configuration is
                // loaded.
                if (largs.Exists("--dbconffile"))
                {
                    NotifyError(
                        largs, LoaderLocalization.Name.ErrorSqlConfigFound);
                        
                    return 1;
                }

                // Configuration has to exist first: InitLocalization reads the language from
                // ServerConf, and logging is configured only after that.
                InitConfiguration(largs);

                InitLocalization();
                string cliNodeName = GetNodeNameArgValue(largs);
                ConfigureLogging(
                    largs, "loader.log.conf", cliNodeName);

                ConfigureSecurityProtocol();

                // Run also returns normally when it stops early (help, a found db.conf,
                // unconfigured language and users), so those paths still exit with 0.
                Run(largs);
            }
            catch (Exception ex)
            {
                // Any exception from startup or from the running server ends up here. The message
                // goes to the console and the fatal log, the stack trace only at debug level, and
                // the process exits with 1.
                Console.WriteLine(ex.Message);
                log.Fatal(ex.Message);
                log.Debug(ex.Message + "\n" + ex.StackTrace);
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Maps the subcommand string to its tool by exact, case-sensitive comparison with the
        /// LoaderSubcommand constants. Each tool receives either the trailing arguments or the
        /// whole argument object, and its return value becomes the process exit code.
        /// </summary>
        static int RunSubcommand(
            LoaderArguments sargs)
        {
            string subcommand = sargs.Subcommand;
            string[] subcommandArgs = sargs.SubcommandArguments;

            if (subcommand == LoaderSubcommand.Configure)
                return Codice.Server.ConfigureServer.ConfigureLoader.Configure(subcommandArgs);

            if (subcommand == LoaderSubcommand.GetSecurityConfig)
                return Codice.Server.ConfigureServer.ConfigureLoader.GetSecurityConfig(subcommandArgs);

            if (subcommand == LoaderSubcommand.Shell)
                return Shell.Shell.Run();

            if (subcommand == LoaderSubcommand.Proxy)
                return PlasticCacheServerApp.Run(subcommandArgs);

            if (subcommand == LoaderSubcommand.UmTool)
                return UmTool.Run(subcommandArgs);

            if (subcommand == LoaderSubcommand.WebAdmin)
                return WebAdminUriLauncher.Run(sargs);

            if (subcommand == LoaderSubcommand.JetConvert)
                return JetConvertToCloudBlobCommand.Run(sargs);

            if (subcommand == LoaderSubcommand.AdminPwd)
                return AdminConsolePwd.AdminConsolePwd.Run(subcommandArgs);

            if (subcommand == LoaderSubcommand.AuthToken)
                return AuthTokenCommand.Run();

            if (subcommand == LoaderSubcommand.JetTool)
                return JetToolCommand.Run(subcommandArgs);

            if (subcommand == LoaderSubcommand.AuthModeTranslator)
                return AuthModeTranslatorCommand.Run(subcommandArgs);

            // An unrecognized name yields exit code 1 without printing anything. This includes
            // upgradeconf, which has no branch here.
            return 1;
        }

        /// <summary>
        /// Builds the shared server components in dependency order, then blocks inside
        /// LaunchDotNetService until the chosen mode ends. Early returns happen before the
        /// try/finally, so they neither stop the audit log nor send the halted alert.
        /// </summary>
        static void Run(LoaderArguments sargs)
        {
            // Runs even before help is printed, so an edition without the OS capability throws
            // CmException and Main exits with 1.
            CheckOSIsAllowed();

            if (sargs.ShowHelp)
            {
                PrintUsage();
                return;
            }

            ProcessChannel watchDogProc = null;

            // The watchdog channel is created only when both file arguments are given. Their paths
            // are made absolute at this point.
            if (sargs.Exists("--watchdogin") && sargs.Exists("--watchdogout"))
            {
                watchDogProc = ProcessChannel.Create(DateTime.Now,
                    Path.GetFullPath(sargs.GetArgumentValue("--watchdogin")),
                    Path.GetFullPath(sargs.GetArgumentValue("--watchdogout")));
            }

            // Alerts default to a silent channel. The in/out file pair replaces it, and
            // --alerts-to-console, checked last, overrides both.
            IActiveAlertChannel activeAlertChannel = SilentActiveAlertChannel.Instance;
            if (sargs.Exists("--alertsin") && sargs.Exists("--alertsout"))
            {
                activeAlertChannel = new ActiveAlertChannel(
                    ProcessChannel.Create(
                        DateTime.Now,
                        Path.GetFullPath(sargs.GetArgumentValue("--alertsin")),
                        Path.GetFullPath(sargs.GetArgumentValue("--alertsout"))),
                    System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
            }

            if (sargs.Exists("--alerts-to-console"))
            {
                activeAlertChannel = new ConsoleAlertChannel();
            }
            // Registered globally before the data layer and runner are built; the same channel
            // object is also passed to them explicitly below.
            SecurityFactory.SetActiveAlertChannel(activeAlertChannel);

            IActiveAlertTopic lifecycleAlertTopic = activeAlertChannel.CreateTopic("Lifecycle");
            // The matching "Node halted!" message is sent in the finally block at the end, but
            // only if startup reaches the launch.
            lifecycleAlertTopic.Info("Node starting up!");

            if (sargs.Exists("--debugmode"))
                HackTransactionMode.Activate();

            // Command-line values overwrite the loaded configuration data in place, so later
            // readers of ServerConf see them instead of the file values.
            if (sargs.Exists("--trtime"))
                ServerConf.Get().GetServerConfigData().TransactionTimeout =
                    sargs.GetArgumentValue("--trtime");

            if (sargs.Exists("--nodename"))
                ServerConf.Get().GetServerConfigData().NodeName =
                    sargs.GetArgumentValue("--nodename");

            if (sargs.Exists("--pastmode"))
                PastMode.Activate();

            // Each string lists size=value pairs and is passed together with the configured
            // setting. One gives per-size buffer counts before waiting, the other per-size wait
            // times.
            FlexibleBufferPool pool = FlexibleBufferPool.BuildPool(
                ServerConf.Get().GetBufferPoolMinBufferSize(),
                ServerConf.Get().GetBufferPoolMaxBufferSize(),
                FlexibleBufferPoolConfig.GetNumBuffersBeforeWaitBySize(
                    ServerConf.Get().GetBufferPoolNumBuffersBeforeWait(),
                    "32KB=40;64KB=40;128KB=20;256KB=20;512KB=10;1MB=10;2MB=10;4MB=20;8MB=20;16MB=10"),
                FlexibleBufferPoolConfig.GetWaitTimesBySize(
                    ServerConf.Get().GetBufferPoolWaitTime(),
                    "32KB=10;64KB=10;128KB=25;256KB=25;512KB=25;1MB=50;2MB=50;4MB=100;8MB=150;16MB=200"));

            // Published as the shared pool before the data layer is initialized, so components
            // created afterwards can draw on it.
            FlexibleBufferPool.InitShared(pool);

            // A value of -1 keeps the runtime's default. Otherwise worker and I/O thread limits
            // are set to the same number, e.g. 64 sets both to 64.
            int poolMinThreads = ServerConf.Get().GetDotNetThreadPoolMinThreads();
            if (poolMinThreads != -1)
            {
                ThreadPool.SetMinThreads(poolMinThreads, poolMinThreads);
                log.InfoFormat("ThreadPool min threads set to {0}", poolMinThreads);
            }

            int poolMaxThreads = ServerConf.Get().GetDotNetThreadPoolMaxThreads();
            if (poolMaxThreads != -1)
            {
                ThreadPool.SetMaxThreads(poolMaxThreads, poolMaxThreads);
                log.InfoFormat("ThreadPool max threads set to {0}", poolMaxThreads);
            }

            // A missing filesystem config together with a db.conf in the server directory is
            // refused. The error is reported and the server doesn't start.
            if (!File.Exists(ServerConf.Get().GetFsConfFilePath()))
            {
                if (File.Exists(Path.Combine(ServerPath.Get(), "db.conf")))
                {
                    NotifyError(sargs, LoaderLocalization.Name.ErrorSqlConfigFound);
                    return;
                }
            }

            log.Info("Initialize Datalayer");
            // The data layer starts with the alert channel before the license checks. Command-line
            // storage parameters are applied to it later, further down.
            Datalayer.Initialize(activeAlertChannel);

            LicenseFeaturesChecker.CheckTeamEditionConfig(ServerConf.Get());

            bool bIsCloudLicense = LicenseFeaturesChecker.IsCloudEdition();
            // Local-only mode holds for cloud or DVCS licenses. This value is captured once for
            // AuthPerCall and SystemRunner, while LicenseControl recomputes it on each call.
            bool bIsLocalOnlyServerMode = bIsCloudLicense || LicenseFeaturesChecker.IsDvcsEdition();

            if (LicenseFeaturesChecker.IsAvailableGitServerMode())
            {
                // An absent, empty or non-numeric port value becomes -1 through
                // GetPortFromArgument.
                int tcpPort = GetPortFromArgument(sargs.GetArgumentValue("--git-tcp-port"));
                int httpPort = GetPortFromArgument(sargs.GetArgumentValue("--git-http-port"));

                SystemRunner.EnableGitServerFeature(tcpPort, httpPort);
            }

            // Defaults are 8087 and 8088 for the plain and SSL ports and -1 for both UDT ports. An
            // invalid value gives -1 rather than the default, e.g. --port=abc yields -1.
            int port = sargs.Exists("--port") ? GetPortFromArgument(sargs.GetArgumentValue("--port")) : 8087;
            int sslPort = sargs.Exists("--sslport") ? GetPortFromArgument(sargs.GetArgumentValue("--sslport")) : 8088;
            int udtPort = sargs.Exists("--udtport") ? GetPortFromArgument(sargs.GetArgumentValue("--udtport")) : -1;
            int sudtPort = sargs.Exists("--sudtport") ? GetPortFromArgument(sargs.GetArgumentValue("--sudtport")) : -1;

            ServerConf.Get().InitPortsWithoutRemoting(port, sslPort, udtPort, sudtPort);

            LoaderConfig loaderConfig = null;

            // Any one of the three storage arguments triggers the override, and all three values
            // are passed as the argument parser returns them.
            if (AreStorageParametersPresent(sargs))
            {
                Datalayer.SetDatalayerParameters(
                    sargs.GetArgumentValue("--dbpath"),
                    sargs.GetArgumentValue("--dbprefix"),
                    sargs.GetArgumentValue("--dbsuffix"),
                    activeAlertChannel);
            }

            // Port objects already present in the configuration also get the command-line number,
            // e.g. --port=9000 reaches both InitPortsWithoutRemoting and Port.Number. A null port
            // object is left alone.
            if (sargs.Exists("--port") && ServerConf.Get().Port != null)
                ServerConf.Get().Port.Number =
                    GetPortFromArgument(sargs.GetArgumentValue("--port"));

            if (sargs.Exists("--sslport") && ServerConf.Get().SslPort != null)
                ServerConf.Get().SslPort.Number =
                    GetPortFromArgument(sargs.GetArgumentValue("--sslport"));

            if (sargs.Exists("--udtport") && ServerConf.Get().UdtPort != null)
                ServerConf.Get().UdtPort.Number =
                    GetPortFromArgument(sargs.GetArgumentValue("--udtport"));

            if (sargs.Exists("--sudtport") && ServerConf.Get().SudtPort != null)
                ServerConf.Get().SudtPort.Number =
                    GetPortFromArgument(sargs.GetArgumentValue("--sudtport"));

            // Web admin ports are applied only when the tool is enabled, so those arguments are
            // ignored otherwise. The websocket port below depends on EnableDevOps the same way.
            if (ServerConf.Get().StartWebAdminTool())
            {
                if (sargs.Exists("--webadminport"))
                {
                    ServerConf.Get().GetServerConfigData().WebAdminToolPort =
                        GetPortFromArgument(sargs.GetArgumentValue("--webadminport"));
                }

                if (sargs.Exists("--webadminsslport"))
                {
                    ServerConf.Get().GetServerConfigData().WebAdminToolSslPort =
                        GetPortFromArgument(sargs.GetArgumentValue("--webadminsslport"));
                }
            }

            if (ServerConf.Get().EnableDevOps())
            {
                if (sargs.Exists("--websocketport"))
                {
                    ServerConf.Get().GetServerConfigData().WebSocketServerPort =
                        GetPortFromArgument(sargs.GetArgumentValue("--websocketport"));
                }
            }

            // Loaded after all port overrides are in place, then passed to the runner.
            loaderConfig = LoaderConfigStorer.Load();

            // The audit log started here is stopped in the finally block after the launch returns.
            Log.Initialize(ServerConf.Get().GetAuditLogFile(),
                ServerConf.Get().GetAuditLogMaxSize(),
                ServerConf.Get().GetAuditLogMaxFiles());

            SecurityManager.AuthPerCall authPerCall = new SecurityManager.AuthPerCall(bIsLocalOnlyServerMode);

            TokenAuthControl tokenAuthControl = new TokenAuthControl();

            // Set before SystemRunner is constructed, so the delegate is in place before any
            // launch mode calls runner.Init.
            PlasticPipe.Server.AuthPerCall.SetAuthPerCallDelegates(authPerCall.RunPlasticProto);

            // The runner receives the loaded config, both license flags, token control, reload
            // hooks for the data layer and license, the optional watchdog channel and the alert
            // channel. Only the launch mode starts it.
            SystemRunner runner = new SystemRunner(
                loaderConfig,
                bIsCloudLicense,
                bIsLocalOnlyServerMode,
                tokenAuthControl,
                new DatalayerControl(activeAlertChannel),
                new LicenseControl(),
                watchDogProc,
                activeAlertChannel);

            // Checked after the runner is built but before launching. On failure the error is
            // reported and Init and CleanUp are never called.
            if (!ServerConf.Get().AreLanguageAndUsersConfigured())
            {
                NotifyError(sargs, LoaderLocalization.Name.ErrorSqlConfigFound);
                return;
            }

            // The finally runs however the launch ends, including an exception, which still
            // propagates on to Main.
            try
            {
                LaunchDotNetService(runner, sargs, activeAlertChannel);
            }
            finally
            {
                Log.Stop();

                log.Debug("System finished");
                lifecycleAlertTopic.Info("Node halted!");
            }
        }

        /// <summary>
        /// Picks exactly one launch mode by fixed priority: tray icon (refused with a fatal log),
        /// smoke test, daemon, service, and the interactive console when no mode flag is set.
        /// </summary>
        static void LaunchDotNetService(
            ISystemRunner runner,
            LoaderArguments args,
            IActiveAlertChannel activeAlertChannel)
        {
            if (args.RunTrayIcon)
            {
                log.Fatal("Tray icon mode isn't supported");
                return;
            }

            if (args.RunOnSmokeTestMode)
            {
                LaunchSmokeTestMode(
                    runner,
                    args.GetArgumentValue("--commfile"),
                    args.GetArgumentValue("--stopfile"));
                return;
            }

            if (args.RunAsDaemon)
            {
                // Daemon mode passes the lock file and the --listen-after-start flag; service mode
                // below passes neither.
                DotNetService.Launch(runner, PLASTICD_LOCK_FILE,
                    args.Exists("--listen-after-start"));
                return;
            }

            if (args.RunAsService)
            {
                DotNetService.Launch(runner, null, false);
                return;
            }

            // Console mode. The comm file, pid folder and timed exit come from arguments, where an
            // empty string or -1 means not requested.
            LaunchConsole(
                runner,
                GetCommFilePath(args),
                GetPidFolderPathForTesting(args),
                GetDieAfterSeconds(args),
                new ServerStatsPrinter(new ConsolePrinter()),
                activeAlertChannel);
        }

        /// <summary>
        /// Always logs the localized message as a warning. It is printed to the console only when
        /// the process runs in none of the service, daemon or tray modes.
        /// </summary>
        static void NotifyError(ServerArguments sargs, LoaderLocalization.Name errorKey)
        {
            string errMsg = LoaderLocalization.GetString(errorKey);

            log.Warn(errMsg);

            if (sargs.RunAsService || sargs.RunAsDaemon || sargs.RunTrayIcon)
                return;

            Console.WriteLine(errMsg);
        }

        static bool AreStorageParametersPresent(LoaderArguments sargs)
        {
            return sargs.Exists("--dbpath") ||
                sargs.Exists("--dbprefix") ||
                sargs.Exists("--dbsuffix");
        }

        /// <summary>
        /// Returns an empty string when the argument is absent, and DeleteCommunicationSyncFile
        /// treats that as nothing to delete.
        /// </summary>
        static string GetCommFilePath(LoaderArguments sargs)
        {
            if (!sargs.Exists("--commfile"))
                return string.Empty;

            return sargs.GetArgumentValue("--commfile");
        }

        /// <summary>
        /// Empty when absent, and SafeWritePidOnPath then writes no pid file.
        /// </summary>
        static string GetPidFolderPathForTesting(LoaderArguments sargs)
        {
            if (!sargs.Exists("--pidpath"))
                return string.Empty;

            return sargs.GetArgumentValue("--pidpath");
        }

        /// <summary>
        /// Absent or unparsable values give -1. LaunchConsole only acts on values above zero, so 0
        /// and negatives also mean run until stopped; e.g. --dieaftersecs=30 sleeps 30000 ms and
        /// then cleans up.
        /// </summary>
        static int GetDieAfterSeconds(LoaderArguments sargs)
        {
            if (!sargs.Exists("--dieaftersecs"))
                return -1;

            int dieAfterSeconds;
            if (Int32.TryParse(sargs.GetArgumentValue("--dieaftersecs"), out dieAfterSeconds))
                return dieAfterSeconds;

            return -1;
        }

        /// <summary>
        /// Runs the server until a stop file appears, checking every 500 ms. A stale stop file is
        /// removed before Init, otherwise the loop would end at its first check. The comm file is
        /// removed only after Init returns, so its absence follows a completed initialization.
        /// </summary>
        static void LaunchSmokeTestMode(ISystemRunner runner, string commFile, string stopFile)
        {
            try
            {
                // This throw is inside the try, so the finally still calls runner.CleanUp even
                // though Init never ran.
                if (string.IsNullOrEmpty(stopFile))
                    throw new Exception("Missing argument \"--stopfile=fileName\" SmokeTest mode.");

                if (File.Exists(stopFile))
                    File.Delete(stopFile);

                runner.Init(false, null);

                DeleteCommunicationSyncFile(commFile);

                bool bEnd = false;
                while (!bEnd)
                {
                    Thread.Sleep(500);
                    bEnd = File.Exists(stopFile);
                }
            }
            finally
            {
                // The stop file is removed here so a later smoke run doesn't stop at once. A
                // failure to delete it is printed but doesn't skip CleanUp.
                if (File.Exists(stopFile))
                {
                    try
                    {
                        File.Delete(stopFile);
                    }
                    catch(Exception ex)
                    {
                        Console.WriteLine("Unable to delete test stop/sync file: {0}", ex.Message);
                    }
                }
                    
                runner.CleanUp();
            }
        }

        /// <summary>
        /// Runs the server in the foreground and checks standard input every 100 ms instead of
        /// blocking in ReadLine. That lets the end callback given to Init stop the loop even when
        /// no input arrives.
        /// </summary>
        static void LaunchConsole(
            ISystemRunner runner,
            string commFile,
            string pidPath,
            int dieAfterSeconds,
            ServerStatsPrinter printer,
            IActiveAlertChannel activeAlertChannel)
        {
            // Written before Init, so the pid file exists while the server starts; errors there
            // are only logged.
            SafeWritePidOnPath(pidPath);

            try
            {
                bool bEndLoop = false;

                // The runner can end the console loop by invoking this callback, which sets the
                // flag read by the polling loop below.
                runner.Init(false, delegate()
                {
                    bEndLoop = true;
                });

                DeleteCommunicationSyncFile(commFile);

                // A timed run never reads console input; it returns after the sleep and lets the
                // finally clean up.
                if (dieAfterSeconds > 0)
                {
                    Thread.Sleep(dieAfterSeconds * 1000);
                    return;
                }

                while (true)
                {
                    while (!HasInput() && !bEndLoop)
                        Thread.Sleep(100);

                    if (bEndLoop)
                        return;

                    string code = Console.ReadLine();
                    // End of input makes ReadLine return null, which is treated like an empty
                    // line.
                    code = code == null ? string.Empty : code.Trim();

                    bool bExitLoop;
                    // The command is processed first. Then an empty line ends the console, as does
                    // the shutdown command through bExitLoop.
                    ProcessCommand(code, printer, activeAlertChannel, out bExitLoop);
                    if (bExitLoop)
                        return;

                    if (code == string.Empty)
                        return;
                }
            }
            finally
            {
                // Every way out of the loop reaches CleanUp: timed exit, callback, shutdown, empty
                // line or exception.
                runner.CleanUp();
            }
        }

        /// <summary>
        /// Redirected input is probed with Peek, where -1 means nothing to read. An interactive
        /// console uses KeyAvailable, which returns without waiting for a key.
        /// </summary>
        static bool HasInput()
        {
            if (Console.IsInputRedirected)
                return Console.In.Peek() != -1;

            return Console.KeyAvailable;
        }

        /// <summary>
        /// Empty paths and files that don't exist are skipped. A failed delete is only printed, so
        /// startup continues either way.
        /// </summary>
        static void DeleteCommunicationSyncFile(string commFile)
        {
            if (string.IsNullOrEmpty(commFile))
                return;

            if (!File.Exists(commFile))
                return;

            try
            {
                File.Delete(commFile);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to delete test start/sync file [{0}]: {1}",
                    commFile, ex.Message);
            }
        }

        /// <summary>
        /// Creates the folder if needed and writes a file named after the process id containing
        /// that id, e.g. pid 4242 gives &lt;pidPath&gt;/4242 holding "4242". An existing file of
        /// that name is replaced, and any failure is only logged as a warning.
        /// </summary>
        static void SafeWritePidOnPath(string pidPath)
        {
            if (string.IsNullOrWhiteSpace(pidPath))
                return;

            try
            {
                if (!Directory.Exists(pidPath))
                    Directory.CreateDirectory(pidPath);

                string pid = Process.GetCurrentProcess().Id.ToString();
                string pidFile = Path.Combine(pidPath, pid);

                if (File.Exists(pidFile))
                    File.Delete(pidFile);

                using (StreamWriter sw = new StreamWriter(pidFile))
                {
                    sw.WriteLine(pid);
                }
            }
            catch (Exception ex)
            {
                log.WarnFormat("An error occurred writing the pid file: {0}",
                    ex.Message);
            }
        }

        /// <summary>
        /// Handles one trimmed console line. The "perf " and "cleanperf " prefixes are checked on
        /// the whole line before splitting, because their argument is the rest of the line.
        /// "perfcounters" has no space after "perf", so it falls through to the switch.
        /// </summary>
        static void ProcessCommand(
            string code,
            ServerStatsPrinter printer,
            IActiveAlertChannel activeAlertChannel,
            out bool bExitLoop)
        {
            bExitLoop = false;

            string counter = GetCounter(code, "perf ");
            if (counter != null)
            {
                PrintPerfCounter(counter);
                return;
            }

            counter = GetCounter(code, "cleanperf ");
            if (counter != null)
            {
                CleanPerfCounter(counter);
                return;
            }

            // Splitting on spaces and tabs with empties removed means arguments such as a
            // cachestats path can't contain spaces. A first word that matches no case does
            // nothing.
            string[] consoleArgs = code.Split(new char[] { ' ', '\t' },
                StringSplitOptions.RemoveEmptyEntries);
            if (consoleArgs == null || consoleArgs.Length == 0)
                return;

            switch (consoleArgs[0])
            {
                case "help":
                    PrintHelp();
                    return;
                case "gcinfo":
                    printer.PrintGCUsage();
                    break;
                case "procinfo":
                    printer.PrintProcessInfo();
                    break;
                case "gc":
                    CallGC();
                    break;
                case "collect":
                    CallCollectMemory();
                    break;
                case "stats":
                    printer.PrintUserStats();
                    break;
                case "cleanpermissionscache":
                    PermissionCache.ClearAllOrganizations();
                    break;
                case "perfcounters":
                    PrintPerfCounters();
                    break;
                case "cachestats":
                    PrintBlobCacheStats(consoleArgs, printer);
                    break;
                case "showmethodlist":
                    printer.PrintMethodCalls();
                    break;
                case "conns":
                    printer.PrintConnections();
                    break;
                case "netpause":
                    NetworkPause();
                    break;
                case "netrestart":
                    NetworkRestart();
                    break;
                case "cleanjet":
                    CleanFs(activeAlertChannel);
                    break;
                case "reloadusers":
                    SecurityFactory.GetUser(0).ReloadGroupInfo();
                    break;
                case "createorganization":
                    TryCreateOrganization(consoleArgs);
                    break;
                // Shutdown blocks until running calls drain; then bExitLoop makes LaunchConsole
                // return and clean up the runner.
                case "shutdown":
                    Shutdown();
                    bExitLoop = true;
                    break;
            }
        }

        /// <summary>
        /// Returns the trimmed text after the prefix, or null when the line doesn't start with it.
        /// For example "perf   cpu" with "perf " gives "cpu", while "perf" alone gives null because
        /// the line was already trimmed.
        /// </summary>
        static string GetCounter(string code, string perfKey)
        {
            if (!code.StartsWith(perfKey))
                return null;

            return code.Substring(perfKey.Length).Trim();
        }

        /// <summary>
        /// The counter is looked up by the exact text typed; an unknown name only prints a message.
        /// </summary>
        static void CleanPerfCounter(string counter)
        {
            IPerformanceCounter perfCounter = PerformanceCounters.Get().Find(counter);
            if (perfCounter == null)
            {
                Console.WriteLine("You entered a wrong perf counter");
                return;
            }

            perfCounter.Clean();
        }

        static void PrintPerfCounter(string counter)
        {
            IPerformanceCounter perfCounter = PerformanceCounters.Get().Find(counter);
            if (perfCounter == null)
            {
                Console.WriteLine("You entered a wrong perf counter");
                return;
            }

            Console.WriteLine(perfCounter.Print());
        }

        static void PrintPerfCounters()
        {
            Console.WriteLine("Available performance counters:");
            Console.WriteLine("===============================");

            List<string> counters = PerformanceCounters.Get().List();
            foreach (string counter in counters)
            {
                Console.WriteLine(counter);
            }
        }

        /// <summary>
        /// With no argument it reads the data layer's live LRU cache. With a path it loads a stored
        /// cache file into a fresh instance. A missing file, a null cache and any exception all end
        /// silently with nothing printed.
        /// </summary>
        static void PrintBlobCacheStats(string[] consoleArgs, ServerStatsPrinter printer)
        {
            if (consoleArgs.Length != 1 && consoleArgs.Length != 2)
            {
                Console.WriteLine("FAILED. Usage: cachestats -or- cachestats <PATH>");
                return;
            }
            // With two tokens the second is the path. With one, fileToLoad stays null and the live
            // cache is used.
            string fileToLoad = consoleArgs.Length == 2 ? consoleArgs[1].Trim() : null;
            try
            {
                ProxyLeastRecentlyUsed lru;
                if (!string.IsNullOrEmpty(fileToLoad))
                {
                    if (!File.Exists(fileToLoad))
                        return;

                    lru = new ProxyLeastRecentlyUsed();

                    StoreProxyLeastRecentlyUsed.FromDisk(fileToLoad, lru);
                }
                else
                {
                    lru = Datalayer.Fs()?.GetLruCache();
                }
                if (lru == null)
                    return;

                printer.PrintBlobCacheStats(lru.GetEntries());
            }
            catch { }
        }

        /// <summary>
        /// Forces a collection and waits for finalizers, then measures without collecting again.
        /// Bytes are divided by 1024 twice, e.g. 52428800 bytes prints 50.00.
        /// </summary>
        static void CallCollectMemory()
        {
            Console.Write("Garbage collecting... ");

            GC.Collect();
            GC.WaitForPendingFinalizers();

            Console.WriteLine("{0:0,0.00} Mb",
                ((float)GC.GetTotalMemory(false)) / 1024 / 1024);
        }

        /// <summary>
        /// Lets GetTotalMemory(true) collect before measuring, instead of the explicit Collect and
        /// WaitForPendingFinalizers pair used by CallCollectMemory.
        /// </summary>
        static void CallGC()
        {
            Console.Write("Garbage collecting... ");

            Console.WriteLine("{0:0,0.00} Mb",
                ((float)GC.GetTotalMemory(true)) / 1024 / 1024);
        }

        static void NetworkPause()
        {
            NetworkControl.PauseNetwork();
        }

        static void NetworkRestart()
        {
            NetworkControl.RestartNetwork();
        }

        /// <summary>
        /// Controlled stop: new connections are refused first, then running method calls are polled
        /// every 3 seconds until none remain. There is no time limit, so a call that never finishes
        /// keeps the console waiting here.
        /// </summary>
        static void Shutdown()
        {
            Console.Write(
                "Stopping accepting new connections ...");

            NetworkControl.PauseAccept();

            Console.WriteLine("OK");

            Console.WriteLine();

            List<PlasticMethodCall> calls = CallLog.GetRunningMethodCalls();

            if (calls.Count > 0) Console.WriteLine(
                "Waiting for current calls to finish...");

            while (calls.Count > 0)
            {
                Console.WriteLine(
                    "\t{0} pending calls", calls.Count);

                Thread.Sleep(3 * 1000);

                calls = CallLog.GetRunningMethodCalls();
            }

            Console.WriteLine(
                "No more requests in process, closing");
        }

        /// <summary>
        /// The network is paused while StorageCleaner works on the data layer's filesystem and is
        /// restarted when it returns.
        /// </summary>
        static void CleanFs(IActiveAlertChannel activeAlertChannel)
        {
            NetworkPause();

            StorageCleaner.CleanDatalayerFs(activeAlertChannel);

            NetworkRestart();
        }

        /// <summary>
        /// Expects 4 to 6 tokens with an unsigned numeric id in the third. For example
        /// "createorganization org1 12 owner1" creates id 12 owned by owner1, with an empty
        /// unityOrgId and type cloud. Creation errors are printed, not thrown, so the console keeps
        /// running.
        /// </summary>
        static void TryCreateOrganization(string[] consoleArgs)
        {
            uint orgId;
            if (consoleArgs.Length < 4
                || consoleArgs.Length > 6
                || !uint.TryParse(consoleArgs[2], out orgId))
            {
                Console.WriteLine(
                    "FAILED. Usage: createorganization "
                    + "<NAME> <ID> <OWNER> [<UNITY_ORG_ID> [unity|cloud]]");
                return;
            }

            string orgName = consoleArgs[1];
            string orgOwner = consoleArgs[3];
            string unityOrgId = consoleArgs.Length >= 5 ? consoleArgs[4] : string.Empty;

            OrganizationType orgType = GetOrganizationTypeFromCreateOrganizationArgs(consoleArgs);

            try
            {
                CreateOrganization.WithId(orgId, orgName, orgOwner, unityOrgId, orgType, null);

                Console.WriteLine(
                    "Organization '{0}' with id {1}, owner '{2}', unity Org ID '{3}', type '{4}' created successfully",
                    orgName, orgId, orgOwner, unityOrgId, orgType);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// The type depends on the token count: 4 tokens give cloud and 5 give unity. With 6, only
        /// the exact word "cloud" gives cloud; any other word, even "Cloud", gives unity.
        /// </summary>
        static OrganizationType GetOrganizationTypeFromCreateOrganizationArgs(string[] args)
        {
            if (args.Length < 5)
                return OrganizationType.cloud;

            if (args.Length < 6)
                return OrganizationType.unity;

            if (args[5] == "cloud")
                return OrganizationType.cloud;

            return OrganizationType.unity;
        }

        /// <summary>
        /// Printed by the "help" console command; ProcessCommand decides which words are actually
        /// handled.
        /// </summary>
        static void PrintHelp()
        {
            Console.WriteLine(@"Plastic SCM console
	'showmethodlist' shows active requests
	'conns' shows all network connections
	'gcinfo' shows info about garbage collection
	'gc' runs garbage collector
	'stats' shows network stats
	'cleanpermissionscache' cleans permissions cache
	'collect' runs GC.Collect
	'procinfo' shows process info
	'perfcounters' shows the available perf counters
	'cachestats [<path>]' shows the usage of the blob cache
	'perf <counter>' shows one perf counter
	'cleanperf <counter>' cleans a perf counter
	'savetreecache' saves all the currently loaded trees
	'loadtreecache' loads all the currently stored trees
	'validatetreecache' checks the consistency of the caches trees
	'netpause' pauses the network connections - current connections are broken and new ones rejected
	'netrestart' restarts the network connections
	'cleanjet' cleans Jet files
	'shutdown' performs a controlled stop, first stops accepting new requests, then waits for all requests to finish
	'reloadusers' reload known users, groups and relationships between then
	'createorganization <org_name> <org_id> <org_owner> [<unity_org_id> [unity|cloud]]' creates a new organization with specified required parameters.");
        }

        /// <summary>
        /// Falls back to an empty language name if reading it from ServerConf throws, so a
        /// configuration problem here doesn't skip localization setup.
        /// </summary>
        static void InitLocalization()
        {
            string sLanguage = null;

            try
            {
                sLanguage = ServerConf.Get().GetLanguage();
            }
            catch
            {
                sLanguage = string.Empty;
            }
            InitServerLocalization.FromLanguage(sLanguage);
        }

        static void PrintUsage()
        {
            Console.WriteLine(LoaderLocalization.GetString(
                LoaderLocalization.Name.UsageLoader));
        }

        /// <summary>
        /// Returns null for a null argument object or a missing --nodename; ConfigureLogging then
        /// receives null as the forced node name.
        /// </summary>
        static string GetNodeNameArgValue(LoaderArguments sargs)
        {
            if (sargs == null)
                return null;
            if (!sargs.Exists("--nodename"))
                return null;
            return sargs.GetArgumentValue("--nodename");
        }

        /// <summary>
        /// Sets the default config file name first, then applies the --logconf value and the node
        /// name, and finally initializes logging for the calling thread. Main calls it from its own
        /// thread.
        /// </summary>
        static void ConfigureLogging(LoaderArguments sargs, string defaultFile, string cliNodeName)
        {
            LoggerSetup.SetLogConfFile(defaultFile);
            LoggerSetup.ConfigureLoggingForceNodeName(
                sargs.GetArgumentValue("--logconf"), cliNodeName);
            LoggerSetup.InitLogForMainThread();
        }

        /// <summary>
        /// The value is in milliseconds, e.g. --sleep=2000 waits two seconds before the working
        /// directory is adjusted.
        /// </summary>
        static void SleepFromArgument(LoaderArguments sargs)
        {
            if (!sargs.Exists("--sleep"))
                return;
            int sleepMillis = Int32.Parse(sargs.GetArgumentValue("--sleep"));
            Thread.Sleep(sleepMillis);
        }

        /// <summary>
        /// Mac always gets the check, Windows only when running as a service, and other platforms
        /// keep the directory they started with.
        /// </summary>
        static void AdjustCurrentDirectoryForServiceStartup(LoaderArguments sargs)
        {
            if (PlatformIdentifier.IsMac())
            {
                AdjustCurrentDirectoryForMacService();
                return;
            }

            if (!PlatformIdentifier.IsWindows())
                return;

            AdjustCurrentDirectoryForWindowsService(sargs);
        }

        static void AdjustCurrentDirectoryForMacService()
        {
            // on macOS, when run as service, init getting current directory "/",
            // instead of the assembly location directory
            if (Environment.CurrentDirectory != "/")
                return;

            // The executable's own directory replaces "/" so that relative paths resolve next to
            // the binaries.
            Environment.CurrentDirectory = new FileInfo(
                Process.GetCurrentProcess().MainModule.FileName).DirectoryName;
        }

        static void AdjustCurrentDirectoryForWindowsService(LoaderArguments sargs)
        {
            // on windows, when the daemon runs as a service, it changes the current
            // directory to the c:\windows
            if (!sargs.RunAsService)
                return;

            Environment.CurrentDirectory = ApplicationLocation.GetAppPath();
        }

        /// <summary>
        /// Only the two file paths given on the command line override the ConfigFiles defaults. The
        /// initialization time is logged in milliseconds measured with Environment.TickCount.
        /// </summary>
        internal static void InitConfiguration(LoaderArguments sargs)
        {
            ConfigFiles configFiles = new ConfigFiles();

            if (sargs.Exists("--configfile"))
                configFiles.ServerConfigFile = sargs.GetArgumentValue("--configfile");

            if (sargs.Exists("--fsconffile"))
                configFiles.FsConfFile = sargs.GetArgumentValue("--fsconffile");

            int tickCount = Environment.TickCount;
            ServerConf.Initialize(configFiles);

            LogManager.GetLogger("ServerConf").InfoFormat(
                "Initialize from ConfigFiles {0} ms", (Environment.TickCount - tickCount));
        }

        static void ConfigureSecurityProtocol()
        {
            // OR-ing adds TLS 1.0, 1.1 and 1.2 to whatever protocols are already enabled instead
            // of replacing them.
            System.Net.ServicePointManager.SecurityProtocol |=
                System.Net.SecurityProtocolType.Tls
                | System.Net.SecurityProtocolType.Tls11
                | System.Net.SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Windows maps to its own capability and any other OS to OtherOS. A missing capability
        /// throws INVALID_OS, which ends startup through Main's handler.
        /// </summary>
        static void CheckOSIsAllowed()
        {
            EnumEditionCapabilities osCapability =
                ServerArguments.IsWindows() ? EnumEditionCapabilities.Windows
                : EnumEditionCapabilities.OtherOS;

            if (EditionManager.Get().CheckCapability(osCapability))
                return;

            throw new CmException("INVALID_OS");
        }

        /// <summary>
        /// Null or empty gives -1 without a message. Text that fails to parse, including numbers
        /// too large for an int, prints the localized format error and also gives -1. Parsed values
        /// are returned without a range check.
        /// </summary>
        static int GetPortFromArgument(string arg)
        {
            if (string.IsNullOrEmpty(arg))
                return -1;

            try
            {
                return Int32.Parse(arg);
            }
            catch (Exception)
            {
                Console.WriteLine(LoaderLocalization.GetString(LoaderLocalization.Name.InvalidPortFormat));
                return -1;
            }
        }

        /// <summary>
        /// Adapts IPrinter to the console by passing the format string and its arguments straight
        /// to Console.WriteLine.
        /// </summary>
        class ConsolePrinter : IPrinter
        {
            public void Print(string output, params object[] args)
            {
                Console.WriteLine(output, args);
            }
        }

        /// <summary>
        /// Keeps the alert channel given at startup, so every Reconfigure reloads the data layer
        /// with that same channel.
        /// </summary>
        class DatalayerControl : SystemRunner.IDatalayerControl
        {
            internal DatalayerControl(IActiveAlertChannel activeAlertChannel)
            {
                mActiveAlertChannel = activeAlertChannel;
            }

            void SystemRunner.IDatalayerControl.Reconfigure()
            {
                Datalayer.Reload(mActiveAlertChannel);
            }

            readonly IActiveAlertChannel mActiveAlertChannel;
        }

        /// <summary>
        /// License hooks for the runner. IsLocalOnlyServer evaluates the edition at call time, so
        /// after ReloadLicense it can differ from the flag Run computed at startup.
        /// </summary>
        class LicenseControl : SystemRunner.ILicenseControl
        {
            void SystemRunner.ILicenseControl.ReloadLicense()
            {
                LicenseManagerFactory.Get().Reload();
            }

            bool SystemRunner.ILicenseControl.IsLocalOnlyServer()
            {
                return LicenseFeaturesChecker.IsCloudEdition()
                    || LicenseFeaturesChecker.IsDvcsEdition();
            }
        }
    }

    /// <summary>
    /// Subcommand names that Main and RunSubcommand match with exact, case-sensitive string
    /// equality.
    /// </summary>
    public static class LoaderSubcommand
    {
        public const string Configure = "configure";
        /// <summary>
        /// Handled directly in Main before logging setup; RunSubcommand has no branch for it.
        /// </summary>
        public const string UpgradeConf = "upgradeconf";
        public const string GetSecurityConfig = "getsecurityconfig";
        public const string Shell = "shell";
        public const string Proxy = "proxy";
        public const string UmTool = "umtool";
        public const string WebAdmin = "webadmin";
        public const string JetConvert = "jetconvert";
        public const string AdminPwd = "adminpwd";
        public const string AuthToken = "authtoken";
        public const string AuthModeTranslator = "authmodetranslator";
        public const string JetTool = "jettool";
    }
}
