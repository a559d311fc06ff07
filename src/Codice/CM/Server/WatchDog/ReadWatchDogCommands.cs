/*
 * Runs a background thread that reads commands from a ProcessChannel and answers on the same
 * channel, echoing each request's id in the reply. It handles 'shutdown', 'ping', 'pid' and
 * 'ports'; any other command is logged and ignored. A shutdown is acknowledged first, then the
 * controlled shutdown in ServerShutdown runs, then the stopMainLoop callback is called and the
 * thread ends. Stop only sets a flag under mLock and pulses it, so the loop exits at its next
 * check without being joined.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Codice.LogWrapper;
using Newtonsoft.Json;
using PlasticPipe.Server;
using Codice.CM.Common;

using log4net.Core;

namespace Codice.CM.Server.WatchDog
{
    internal class ReadWatchDogCommands
    {
        private static readonly ILog mLog = LogManager.GetLogger("Daemon");

        /// <summary>
        /// The loop ends when Stop is called, after a shutdown command, or on any exception, which
        /// is logged.
        /// </summary>
        void Run(Action stopMainLoop, ProcessChannel channel, IActiveAlertTopic lifeCycleTopic)
        {
            try
            {
                mLog.Info("Watchdog: reader thread started");
                while (!Stopped())
                {
                    if (!channel.NewLine())
                    {
                        // When there is no data, the loop waits up to 100 ms on mLock. Stop pulses
                        // the same object, so a pending stop wakes the wait early.
                        lock (mLock)
                        {
                            Monitor.Wait(mLock, 100);
                            continue;
                        }
                    }

                    ProcessChannel.Line watchDogCommand = channel.ReadLine();
                    // Null means an unfinished or unparsable line; the loop simply tries again.
                    if (watchDogCommand == null)
                    {
                        mLog.Info("Watchdog: received null command");
                        continue;
                    }

                    switch (watchDogCommand.Command)
                    {
                        case "shutdown":
                            // The ack is written before any shutdown work, so the watchdog learns
                            // the command was accepted before the status lines arrive.
                            channel.WriteLine(new ProcessChannel.Line()
                            {
                                Id = watchDogCommand.Id,
                                Timestamp = DateTime.Now,
                                Command = "shutdown-ack",
                                ExtraInfo = string.Empty
                            });

                            lifeCycleTopic.Info("Watchdog requested node shutdown!");

                            ServerShutdown.PrepareForShutdown(channel, watchDogCommand.ExtraInfo);
                            stopMainLoop();
                            return;

                        case "ping":
                            // The reply text looks like 'Last hour: 120 requests - 35 ms avg -
                            // load index: 0.75', with the load index shown to two decimals.
                            MonitorStats.Data requestsLastHour = CallLog.GetLastHourData();

                            string pingInfo = string.Format("Last hour: {0} requests - {1} ms avg - load index: {2:N2}",
                                requestsLastHour.RequestCalls,
                                requestsLastHour.RequestAvgTime,
                                requestsLastHour.LoadIndex);

                            channel.WriteLine(new ProcessChannel.Line()
                            {
                                Id = watchDogCommand.Id,
                                Timestamp = DateTime.Now,
                                Command = "pong",
                                ExtraInfo = pingInfo
                            });

                            break;

                        case "pid":
                            // Replies with this process's id as decimal text.
                            int processId = Process.GetCurrentProcess().Id;
                            channel.WriteLine(new ProcessChannel.Line()
                            {
                                Id = watchDogCommand.Id,
                                Timestamp = DateTime.Now,
                                Command = "pid",
                                ExtraInfo = processId.ToString()
                            });
                            break;

                        case "ports":
                            channel.WriteLine(new ProcessChannel.Line()
                            {
                                Id = watchDogCommand.Id,
                                Timestamp = DateTime.Now,
                                Command = "ports",
                                ExtraInfo = GetPortsResponse()
                            });
                            break;

                        default:
                            mLog.InfoFormat(
                                "Watchdog: received unknown command: {0}",
                                watchDogCommand.Command);
                            break;
                    }
                }

                mLog.Info("Watchdog: reader thread finished");
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Watchdog: unexpected exception {0}",
                    ex.Message);

                mLog.Debug(ex.StackTrace);
            }
        }

        /// <summary>
        /// Guards mbStopped and is the wait and pulse object shared by Stop and the reader loop.
        /// </summary>
        readonly object mLock = new object();

        bool mbStopped;
        Thread mThread;

        /// <summary>
        /// A null channel, as returned when ProcessChannel.Create fails, starts no thread.
        /// </summary>
        internal void Start(
            Action stopMainLoop,
            ProcessChannel channel,
            IActiveAlertTopic lifeCycleTopic)
        {
            if (channel == null)
                return;

            mThread = new Thread(() => Run(stopMainLoop, channel, lifeCycleTopic));
            mThread.Name = "ReadWatchDogCommands";
            mThread.IsBackground = true;
            mThread.Start();
        }

        internal void Stop()
        {
            int startTimestamp = Environment.TickCount;

            lock (mLock)
            {
                mbStopped = true;
                Monitor.Pulse(mLock);
            }

            // The elapsed time covers only taking the lock and pulsing it, not the reader thread's
            // exit.
            int elapsed = Environment.TickCount - startTimestamp;

            mLog.DebugFormat("Watchdog: finished in {0} ms", elapsed);

            // Don't Join the thread since the process might be killed and
            // unable to exit until the thread completes
        }

        /// <summary>
        /// Builds a PortsInfo JSON string in which any port that is not configured or not enabled
        /// keeps -1. Web admin ports are set only when the web admin tool starts. Git ports are set
        /// only when the git server and the matching protocol are enabled. The web socket port is
        /// set only when DevOps is enabled.
        /// </summary>
        private static string GetPortsResponse()
        {
            PortsInfo portInfo = new PortsInfo();
            portInfo.Tcp = GetPort(ServerConf.Get().Port);
            portInfo.Ssl = GetPort(ServerConf.Get().SslPort);

            if (ServerConf.Get().StartWebAdminTool())
            {
                portInfo.WebAdminPort = ServerConf.Get().GetWebAdminToolPort();
                portInfo.WebAdminSslPort = ServerConf.Get().GetWebAdminToolSslPort();
            }

            portInfo.Udt = GetPort(ServerConf.Get().UdtPort);
            portInfo.Sudt = GetPort(ServerConf.Get().SudtPort);

            if (SystemRunner.IsGitServerEnabled())
            {
                // The stored git server configuration is merged with its start configuration
                // before the ports are read.
                Codice.GitRepo.Config.GitServerConfData gitServerConf =
                    SystemRunner.MergeGitServerStartConfig(
                        Codice.GitRepo.Config.GitServerConf.GetConfiguration(),
                        SystemRunner.GetGitServerStartConfig());

                if (gitServerConf.IsTcpProtocolEnabled())
                    portInfo.GitTcp = gitServerConf.TcpPort;

                if (gitServerConf.IsHttpProtocolEnabled())
                {
                    portInfo.GitHttp = gitServerConf.HttpPort;
                }
            }

            if (ServerConf.Get().EnableDevOps())
            {
                portInfo.WebSocketPort = ServerConf.Get().GetWebSocketServerPort();
            }

            return JsonConvert.SerializeObject(portInfo);
        }

        private bool Stopped()
        {
            lock (mLock)
            {
                return mbStopped;
            }
        }

        /// <summary>
        /// A missing port configuration maps to -1, the same value as the PortsInfo default.
        /// </summary>
        private static int GetPort(PortConf portConf)
        {
            if (portConf == null)
                return -1;

            return portConf.Number;
        }
    }
}
