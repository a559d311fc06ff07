/*
 * Writes a snapshot of server statistics to the "ServerStats" log as a scheduled activity. Execute
 * prints a fixed sequence of sections, from version through extended stats, and checks the
 * cancellation token between them, so a cancelled run stops after the current section. The nested
 * Printer sends every formatted line to that log at info level.
 */
using System.Threading;

using Codice.LogWrapper;

namespace Codice.CM.Server
{
    public class ServerStatsActivity : IScheduledActivity
    {
        void IScheduledActivity.Execute(CancellationToken cancellationToken)
        {
            mPrinter.PrintVersion();

            if (cancellationToken.IsCancellationRequested)
                return;

            mPrinter.PrintProcessInfo();

            if (cancellationToken.IsCancellationRequested)
                return;

            mPrinter.PrintGCUsage();

            if (cancellationToken.IsCancellationRequested)
                return;

            mPrinter.PrintCounters();

            if (cancellationToken.IsCancellationRequested)
                return;

            mPrinter.PrintNumClientConnections();

            if (cancellationToken.IsCancellationRequested)
                return;

            mPrinter.PrintMethodCalls();

            if (cancellationToken.IsCancellationRequested)
                return;

            mPrinter.PrintConnections();

            if (cancellationToken.IsCancellationRequested)
                return;

            mPrinter.PrintUserStats();

            if (cancellationToken.IsCancellationRequested)
                return;

            mPrinter.PrintBufferPoolStats();

            if (cancellationToken.IsCancellationRequested)
                return;

            mPrinter.PrintExtendedStats();
        }

        /// <summary>
        /// A single printer is created per activity instance and reused on every run.
        /// </summary>
        ServerStatsPrinter mPrinter = new ServerStatsPrinter(new Printer());

        class Printer : IPrinter
        {
            public void Print(string output, params object[] args)
            {
                // The output is a composite format string filled from args, so any literal braces
                // in it must be doubled.
                statsLog.InfoFormat(output, args);
            }
        }

        static readonly ILog statsLog = LogManager.GetLogger("ServerStats");
    }
}
