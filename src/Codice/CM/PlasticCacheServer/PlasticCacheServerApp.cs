/*
 * Reads the command line, initializes the server configuration from the given or default config
 * file, and works out the cache folder and size limits before creating the folder. It then builds
 * the cache runner from those values. In daemon or service mode the runner is handed to the
 * service launcher. Otherwise the runner is driven from the console until an exit command, the end
 * of redirected input, or the runner's own end callback. The console path always calls CleanUp on
 * the runner before returning.
 */
using System;
using System.IO;
using System.Threading;

using Codice.CM.Daemon;
using Codice.CM.Daemon.Worker;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace Codice.CM.PlasticCacheServer
{
    /// <summary>
    /// The "proxy" subcommand: runs the cache server (CacheSystemRunner) with the ports of
    /// server.conf and network.conf. Options: --configfile=file, --cachepath=dir,
    /// --maxcachesize=MB, --cachefreepercentage=N, and the start modes --console or --daemon
    /// (anything else runs it as a service).
    /// </summary>
    public static class PlasticCacheServerApp
    {
        public static int Run(string[] args)
        {
            ServerArguments sargs = new ServerArguments(args);

            ConfigFiles configFiles = new ConfigFiles();
            if (sargs.Exists("--configfile"))
                configFiles.ServerConfigFile = sargs.GetArgumentValue("--configfile");

            ServerConf.Initialize(configFiles);

            // A relative --cachepath is made absolute against the current directory. Without the
            // option, the cache is a "cache" folder under ServerPath.Get().
            string dataPath = sargs.Exists("--cachepath") ?
                Path.GetFullPath(sargs.GetArgumentValue("--cachepath")) :
                Path.Combine(ServerPath.Get(), DEFAULT_CACHE_FOLDER);

            // Megabytes to bytes in long arithmetic: the default 10240 MB gives 10240 * 1024 *
            // 1024 = 10,737,418,240 bytes, which would not fit in an int.
            long maxCacheSizeInBytes = GetNumber(
                sargs, "--maxcachesize", DEFAULT_MAX_CACHE_SIZE_MB) * 1024 * 1024;
            int cacheFreePercentageIfTooBig = (int)GetNumber(
                sargs, "--cachefreepercentage", DEFAULT_CACHE_FREE_PERCENTAGE);

            // Does nothing when the folder exists, and creates any missing parent folders.
            Directory.CreateDirectory(dataPath);

            ISystemRunner runner = new CacheSystemRunner(
                configFiles.NetworkConfigFile,
                dataPath,
                new ProxyLeastRecentlyUsed(),
                maxCacheSizeInBytes,
                cacheFreePercentageIfTooBig);

            mLog.InfoFormat("Starting the cache server on {0}", dataPath);

            // Daemon mode is checked first, and --listen-after-start matters only there; the
            // service launch always passes false.
            if (sargs.RunAsDaemon)
            {
                DotNetService.Launch(runner, null, sargs.Exists("--listen-after-start"));
                return 0;
            }

            if (sargs.RunAsService)
            {
                DotNetService.Launch(runner, null, false);
                return 0;
            }

            RunConsole(runner);
            return 0;
        }

        static void RunConsole(ISystemRunner runner)
        {
            bool bEndLoop = false;

            // The runner calls this delegate to end the loop. The flag is checked only after
            // ReadLine returns, so the loop ends at the next line read.
            runner.Init(false, delegate()
            {
                bEndLoop = true;
            });

            try
            {
                while (!bEndLoop)
                {
                    string line = Console.ReadLine();

                    if (line == null)
                    {
                        // With redirected input, null means the input is used up, so the cache
                        // server stops. With an interactive console, the loop sleeps 100 ms and
                        // retries instead of spinning.
                        if (Console.IsInputRedirected)
                            return;

                        Thread.Sleep(100);
                        continue;
                    }

                    line = line.Trim();

                    // The exact words are matched case-sensitively after trimming; any other line
                    // is ignored.
                    if (line == "exit" || line == "shutdown" || line == "quit")
                        return;
                }
            }
            finally
            {
                // Runs on every way out of the loop, including an exception.
                runner.CleanUp();
            }
        }

        static long GetNumber(ServerArguments sargs, string option, long defaultValue)
        {
            if (!sargs.Exists(option))
                return defaultValue;

            // A non-numeric value makes long.Parse throw FormatException, which propagates out of
            // Run.
            return long.Parse(sargs.GetArgumentValue(option));
        }

        const string DEFAULT_CACHE_FOLDER = "cache";
        const long DEFAULT_MAX_CACHE_SIZE_MB = 10240;
        const long DEFAULT_CACHE_FREE_PERCENTAGE = 20;

        static readonly ILog mLog = LogManager.GetLogger("PlasticCacheServerApp");
    }
}
