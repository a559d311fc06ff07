/*
 * Runs one web host task at a time, started from server configuration and stopped through
 * cancellation. Start and ShutdownAsync both take a semaphore of count one, so they never overlap.
 * A non-null mWebServerTask means the server is running: Start returns early while it is set, and
 * ShutdownAsync clears it so a later Start can launch the server again.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.DependencyInjection;

using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.CM.Server.WebAdmin
{
    public sealed class WebServer
    {
        /// <summary>
        /// Resolves to the "webadmin" folder under the application path.
        /// </summary>
        public static string GetDefaultWebAdminContentRootDirPath()
        {
            return Path.Combine(
                ApplicationLocation.GetAppPath(),
                WEB_ADMIN_CONTENT_ROOT_DIR_NAME);
        }

        public void Start(
            ServerConf serverConf,
            string webAdminContentRootDirPath,
            bool useOrganizations,
            List<ServiceDescriptor> sharedServices)
        {
            // A synchronous wait, so Start blocks while a shutdown is still in progress.
            mLifecycleSemaphore.Wait();

            try
            {
                if (mWebServerTask != null)
                {
                    mLog.Debug("WebServer admintool already started.");
                    return;
                }

                // Cloud2 forces the admin tool off even when the configuration enables it.
                bool isCloud2 = serverConf.IsCloud2();
                bool startAdmin = !isCloud2 && serverConf.StartWebAdminTool();
                bool enableDevOps = serverConf.EnableDevOps();

                // With all three off, no task is created and mWebServerTask stays null, so a later
                // Start checks the configuration again.
                if (!isCloud2 && !startAdmin && !enableDevOps)
                {
                    mLog.Info("WebAdmin is disabled - skipping web server start");
                    return;
                }

                WebAdminStartupParams webServerStartupParams = new WebAdminStartupParams(
                    serverConf.GetWebAdminToolPort(),
                    serverConf.GetWebAdminToolSslPort(),
                    serverConf.GetWebSocketServerPort(),
                    serverConf.GetWebAdminToolMaxRequestBufferSizeInBytes(),
                    serverConf.GetWebAdminToolMaxResponseBufferSizeInBytes(),
                    webAdminContentRootDirPath,
                    startAdmin,
                    isCloud2,
                    enableDevOps,
                    useOrganizations,
                    serverConf.GetAllowedCrossOriginDomain());

                // A new token source is created for each start, and ShutdownAsync cancels and
                // disposes it.
                mCancelTokenSource = new CancellationTokenSource();
                mWebServerTask = Codice.CM.Server.WebAdmin.WebServerStart.RunAsync(
                    webServerStartupParams, sharedServices, mCancelTokenSource.Token);
            }
            finally
            {
                mLifecycleSemaphore.Release();
            }
        }

        public async Task ShutdownAsync()
        {
            await mLifecycleSemaphore.WaitAsync();

            try
            {
                if (mWebServerTask == null)
                {
                    mLog.Debug("WebServer admintool not running.");
                    return;
                }

                mLog.Debug("WebServer admintool is about to be stopped.");

                if (!mCancelTokenSource.IsCancellationRequested)
                    mCancelTokenSource.Cancel();

                try
                {
                    // Cancellation is the expected way the task ends, so
                    // OperationCanceledException is ignored; other errors are only logged.
                    await mWebServerTask;
                }
                catch (OperationCanceledException)
                {

                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "WebServer admintool threw an error ({0}) when stopping: {1}",
                        ex.GetType(),
                        ex.Message);

                    if (ex.InnerException != null)
                    {
                        mLog.DebugFormat(
                           "Inner message: {0}", ex.InnerException.Message);
                    }

                    mLog.Debug(ex.StackTrace);
                }
                finally
                {
                    // Runs however the task ended, leaving the instance in its "not running"
                    // state.
                    mCancelTokenSource.Dispose();
                    mCancelTokenSource = null;
                    mWebServerTask = null;
                }
            }
            finally
            {
                mLifecycleSemaphore.Release();
            }
        }

        Task mWebServerTask;
        CancellationTokenSource mCancelTokenSource;
        readonly SemaphoreSlim mLifecycleSemaphore = new SemaphoreSlim(1, 1);

        const string WEB_ADMIN_CONTENT_ROOT_DIR_NAME = "webadmin";
        static readonly ILog mLog = LogManager.GetLogger("WebAdmin");
    }
}
