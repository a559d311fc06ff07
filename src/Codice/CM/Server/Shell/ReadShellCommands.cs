/*
 * Runs a background thread that reads shell command lines from a named shell channel and passes
 * each one to ExecuteShellCommands. Lines that no handler takes get an error reply. Start creates
 * the channel and thread; Stop sets a shared flag under a lock, wakes the reader, joins it, then
 * disposes and deletes the channel. The lock-guarded stop flag is the only state the two threads
 * share.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

using Codice.CM.Server.WatchDog;
using Codice.LogWrapper;

namespace Codice.CM.Server.Shell
{
    internal class ReadShellCommands
    {
        internal void Start(
            ShellChannel.ChannelId id,
            List<RunningSocketBasedServer> socketServers,
            Action stopMainLoop)
        {
            mChannelId = id;
            mChannel = ShellChannel.Create(id);
            // With no channel, no thread is started and mThread stays null, so a later Stop
            // returns at once.
            if (mChannel == null)
            {
                mLog.Warn("Unable to start the Shell channel.");
                return;
            }
            mSocketServers = socketServers;

            mThread = new Thread(() =>
            {
                Run(mChannel, stopMainLoop);
            });
            mThread.Name = "ReadShellCommands";
            // A background thread does not keep the process alive if Stop is never called.
            mThread.IsBackground = true;
            mThread.Start();
        }

        internal void Stop()
        {
            if (mThread == null)
            {
                return;
            }

            // TickCount difference gives the elapsed shutdown time in milliseconds for the debug
            // log.
            int start = Environment.TickCount;
            lock (mLock)
            {
                mbStopped = true;
                // Pulse wakes a reader blocked in Monitor.Wait, so shutdown need not wait out the
                // 100 ms poll.
                Monitor.Pulse(mLock);
            }

            // The channel is disposed only after the reader has exited, so Run never touches a
            // disposed channel.
            mThread.Join();
            mChannel.Dispose();
            ShellChannel.Delete(mChannelId);

            mLog.DebugFormat("Read shell commands finished in {0} ms",
                Environment.TickCount - start);
        }

        void Run(ProcessChannel channel, Action stopMainLoop)
        {
            try
            {
                mLog.InfoFormat("Shell: reader thread started");

                // Polling loop: with no line pending, the reader waits up to 100 ms on mLock, or
                // until Stop pulses it, then checks the flag again.
                while (!Stopped())
                {
                    if (!channel.NewLine())
                    {
                        lock (mLock)
                        {
                            Monitor.Wait(mLock, 100);
                            // Continue leaves the lock block, so the lock is released before the
                            // next check.
                            continue;
                        }
                    }

                    ProcessChannel.Line line = channel.ReadLine();
                    if (line == null)
                    {
                        mLog.Info("Shell: received null command");
                        continue;
                    }

                    // A false result means no command matched, and the client gets an error with
                    // result 1.
                    if (!ExecuteShellCommands.Execute(line, channel, stopMainLoop, mChannelId, mSocketServers))
                    {
                        HandleInvalidCommand(channel, line);
                    }
                }
            }
            catch (Exception e)
            {
                // This catch is outside the loop, so any exception that escapes Execute ends the
                // reader thread. Later commands are then not read.
                mLog.ErrorFormat("Shell: unexpected exception {0}", e.Message);
                mLog.Debug(e.StackTrace);
            }//paranoic exception catching
            mLog.InfoFormat("Shell: reader thread finished");
        }

        static void HandleInvalidCommand(ProcessChannel channel, ProcessChannel.Line line)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(line.Id, line.Command, channel);
            // The unknown command name is echoed back in the error text.
            printer.Print("'{0}' is not recognized as a server command. Type 'help' to see available commands.", line.Command);
            printer.WriteCommandResult(1);
        }

        bool Stopped()
        {
            lock (mLock)
            {
                return mbStopped;
            }
        }

        bool mbStopped = false;
        readonly object mLock = new object();

        ShellChannel.ChannelId mChannelId;
        ProcessChannel mChannel;
        List<RunningSocketBasedServer> mSocketServers;
        Thread mThread;

        static readonly ILog mLog = LogManager.GetLogger("ReadShellCommand");
    }
}
