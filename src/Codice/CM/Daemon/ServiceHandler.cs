/*
 * Builds a generic host that runs the system runner as a hosted worker, and blocks until the host
 * stops. The worker is always created with listening after start enabled and with no pid file. Off
 * Windows, a GcCleanerWorker is also hosted. Default logging providers are removed, and the event
 * log provider is added back only on Windows.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using Codice.CM.Server;
using Codice.CM.Daemon.Worker;

namespace Codice.CM.Daemon
{
    public static class ServiceHandler
    {
        public static void LaunchService(
            ISystemRunner runner, string serviceName)
        {
            // Run blocks until the host shuts down; the using block then disposes the host.
            using (IHost host = BuildHost(runner))
                host.Run();
        }

        static IHost BuildHost(
            ISystemRunner runner)
        {
            return Host.CreateDefaultBuilder()
                .ConfigureServices(services =>
                {
                    // The factory lambda runs when the host resolves hosted services, and it
                    // passes the host's lifetime so the worker can interact with host shutdown.
                    services.AddHostedService(
                        s => new SystemRunnerWorker(
                            s.GetService<IHostApplicationLifetime>(), runner,
                            true /*shouldListenAfterStart*/, null));

                    if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        services.AddHostedService<GcCleanerWorker>();
                })
                .ConfigureLogging((logging) =>
                {
                    logging.ClearProviders();

                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        logging.AddEventLog();
                })
                .UseWindowsService()
                .UseSystemd()
                .Build();
        }
    }
}
