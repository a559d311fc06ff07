/*
 * Builds and runs the Kestrel web host. RunAsync builds the host from the startup parameters and
 * shared services, runs it until the token is cancelled, and then disposes the environment's file
 * providers. The host always listens for HTTP on loopback. It listens for HTTPS on all interfaces
 * only when a server certificate loads from the network configuration file, and optionally on a
 * separate loopback WebSocket port.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.DependencyInjection;

using Codice.LogWrapper;
using System.IO;

namespace Codice.CM.Server.WebAdmin
{
    public static class WebServerStart
    {
        public static Task RunAsync(
            WebAdminStartupParams startupParams,
            List<ServiceDescriptor> sharedServices,
            CancellationToken token)
        {
            IWebHost webHost = BuildWebHost(startupParams, sharedServices);
            // The environment is taken before running so its file providers are still reachable
            // for disposal after RunAsync ends.
            IWebHostEnvironment hostEnvironment = webHost.Services.GetRequiredService<IWebHostEnvironment>();
            return RunAndDisposeFileProvidersAsync(webHost, hostEnvironment, token);
        }

        static async Task RunAndDisposeFileProvidersAsync(
            IWebHost webHost,
            IWebHostEnvironment environment,
            CancellationToken token)
        {
            // The finally block disposes the providers whether the host stops on cancellation or
            // throws; only providers that implement IDisposable are disposed.
            try
            {
                await webHost.RunAsync(token);
            }
            finally
            {
                (environment.ContentRootFileProvider as IDisposable)?.Dispose();
                (environment.WebRootFileProvider as IDisposable)?.Dispose();
            }
        }

        static IWebHost BuildWebHost(
            WebAdminStartupParams startupParams,
            List<ServiceDescriptor> sharedServices)
        {
            // A null certificate means no HTTPS URL is added and no HTTPS defaults are configured.
            System.Security.Cryptography.X509Certificates.X509Certificate2 certificate =
                LoadServerCertificate.Load(ServerConf.Get().NetworkConfigFile);

            string[] url = GetUrl(
                startupParams.HttpPort,
                startupParams.HttpsPort,
                startupParams.WebSocketPort,
                certificate != null,
                startupParams.StartWebSocket);

            WebHostBuilder builder = new WebHostBuilder();

            return builder.UseKestrel(opts =>
                    {
                        if (certificate != null)
                        {
                            opts.ConfigureHttpsDefaults((https) =>
                            {
                                https.ServerCertificate = certificate;
                            });
                        }

                        // Each buffer limit overrides Kestrel's default only when positive, and
                        // every override is logged as a warning.
                        if (startupParams.MaxRequestBufferSizeInBytes > 0)
                        {
                            mLog.WarnFormat(
                                "Setting Kestrel's MaxRequestBufferSize to {0} bytes",
                                startupParams.MaxRequestBufferSizeInBytes);

                            opts.Limits.MaxRequestBufferSize = startupParams.MaxRequestBufferSizeInBytes;
                        }

                        if (startupParams.MaxResponseBufferSizeInBytes > 0)
                        {
                            mLog.WarnFormat(
                                "Setting Kestrel's MaxResponseBufferSize to {0} bytes",
                                startupParams.MaxResponseBufferSizeInBytes);

                            opts.Limits.MaxResponseBufferSize = startupParams.MaxResponseBufferSizeInBytes;
                        }

                    }).
                    UseWebRoot(Path.Combine(startupParams.ContentRoot, "wwwroot")).
                    UseContentRoot(startupParams.ContentRoot).
                    UseStartup<Startup>(r => new Startup(startupParams, sharedServices)).
                    UseUrls(url).
                    Build();
        }

        static string[] GetUrl(
            int port,
            int sslPort,
            int webSocketPort,
            bool listenHttps,
            bool startWebsocket)
        {
            List<string> urlList = new List<string>();

            urlList.Add("http://127.0.0.1:" + port);

            if (listenHttps)
                urlList.Add("https://*:" + sslPort);

            // A WebSocket port equal to sslPort counts as shared even when HTTPS is not listened
            // on, so in that case no WebSocket URL is added.
            bool sameWsPort = webSocketPort == port || webSocketPort == sslPort;

            if (startWebsocket && webSocketPort != -1 && !sameWsPort)
                urlList.Add("http://127.0.0.1:" + webSocketPort);

            return urlList.ToArray();
        }

        static readonly ILog mLog = LogManager.GetLogger("WebServerStart");
    }
}
