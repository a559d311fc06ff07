/*
 * Sets and clears per-thread logging context properties through
 * LogManager.SetThreadContextProperty. SetCallerInfo fills in the organization, user, client
 * machine and transaction id of the current caller, and SetRepId adds the repository.
 * CleanCallerInfo blanks those five properties but leaves ThreadId and RequestId untouched, so a
 * thread's tag survives from one caller to the next. Each InitLogFor method tags ThreadId with its
 * own prefix and blanks every other property.
 */
using System.Threading;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace PlasticPipe
{
    public static class LogInit
    {
        public static void SetCallerInfo(
            string organization,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            LogManager.SetThreadContextProperty("Organization", organization);
            // A null user is logged as "UNKNOWN" instead of throwing on user.Data.
            LogManager.SetThreadContextProperty("UserId", user == null ? "UNKNOWN" : user.Data);
            LogManager.SetThreadContextProperty("ClientMachine", clientMachine);
            // Guid.ToString() uses the default hyphenated 32-digit format.
            LogManager.SetThreadContextProperty(
                "TransactionID", trId.ToString());
        }

        public static void CleanCallerInfo()
        {
            LogManager.SetThreadContextProperty("Organization", string.Empty);
            LogManager.SetThreadContextProperty("UserId", string.Empty);
            LogManager.SetThreadContextProperty("ClientMachine", string.Empty);
            LogManager.SetThreadContextProperty("TransactionID", string.Empty);
            LogManager.SetThreadContextProperty("RepId", string.Empty);
        }

        public static void SetRepId(RepId repId)
        {
            LogManager.SetThreadContextProperty(
                "RepId",
                repId.Equals(RepId.Invalid) ?
                    string.Empty : repId.ToString());
        }

        internal static void InitLogForWorkerThread()
        {
            InitLogJustWithThId("W-");
        }

        internal static void InitLogForConnectionCollectorThread()
        {
            InitLogJustWithThId("ConnCollector-");
        }

        internal static void InitLogForNetworkThread()
        {
            InitLogJustWithThId("NetworkThread-");
        }

        internal static void InitLogForTubeServerThread()
        {
            InitLogJustWithThId("TubeServer-");
        }

        internal static void InitLogForReceiveAsyncThread()
        {
            InitLogJustWithThId("A-");
        }

        internal static void InitLogForSocketAcceptThread()
        {
            InitLogJustWithThId("S-");
        }

        internal static void InitLogForUdtServerThread()
        {
            InitLogJustWithThId("Udt-");
        }

        static void InitLogJustWithThId(string thIdPrefix)
        {
            // For example, a worker thread with managed id 12 is tagged "W-12".
            LogManager.SetThreadContextProperty(
                "ThreadId", thIdPrefix + Thread.CurrentThread.ManagedThreadId.ToString());
            // All other properties are blanked so that values from earlier work on this thread do
            // not carry over into its new role.
            LogManager.SetThreadContextProperty("RequestId", string.Empty);
            LogManager.SetThreadContextProperty("Organization", string.Empty);
            LogManager.SetThreadContextProperty("UserId", string.Empty);
            LogManager.SetThreadContextProperty("ClientMachine", string.Empty);
            LogManager.SetThreadContextProperty("TransactionID", string.Empty);
            LogManager.SetThreadContextProperty("RepId", string.Empty);
        }
    }
}
