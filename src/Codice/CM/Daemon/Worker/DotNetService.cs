/*
 * Builds a generic host that runs the system runner through a SystemRunnerWorker, and blocks until
 * the host stops. Unlike ServiceHandler, it passes the caller's listen flag and pid file through
 * to the worker. Logging providers are cleared, with the event log added back on Windows. Off
 * Windows, a GcCleanerWorker runs alongside the runner worker.
 */
using Codice.CM.Server;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;

namespace Codice.CM.Daemon.Worker
{
    public static class DotNetService
    {
        public static void Launch(
            ISystemRunner runner, string pidFile, bool shouldListenAfterStart)
        {
            // Run blocks the calling thread until shutdown; the host is disposed when the using
            // block ends.
            using (IHost host = BuildHost(runner, pidFile, shouldListenAfterStart))
                host.Run();
        }

        static IHost BuildHost(
            ISystemRunner runner, string pidFile, bool shouldListenAfterStart)
        {
            return Host.CreateDefaultBuilder()
                .ConfigureLogging((logging) =>
                {
                    logging.ClearProviders();

                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        logging.AddEventLog();
                })
                .UseWindowsService()
                .UseSystemd()
                .ConfigureServices((_, services) =>
                {
                    // The worker is created lazily by the host's service provider, which supplies
                    // the application lifetime.
                    services.AddHostedService(
                        s => new SystemRunnerWorker(
                            s.GetService<IHostApplicationLifetime>(), runner,
                            shouldListenAfterStart, pidFile));

                    if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        services.AddHostedService<GcCleanerWorker>();
                })
                .Build();
        }
    }
}
