/*
 * Keeps one reusable LDAP connection built from fixed settings, and reconnects when it is missing,
 * no longer connected or bound, or after every thousandth use. Get is the single entry point: it
 * counts each call, returns the cached connection when it is healthy, and otherwise drops it and
 * builds a new one through CreateAndConnect, which retries five times with growing pauses. The
 * counter and the cached connection are shared state across all calls on an instance.
 */
using System;
using System.Threading;

using Novell.Directory.Ldap;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.Server.LdapProvider
{
    internal class CleanLdapConnection
    {
        internal CleanLdapConnection(LdapConnectionSettings connSettings)
        {
            mConnSettings = connSettings;
            mConnection = null;
        }

        /// <summary>
        /// The counter grows on every call, including calls that return the cached connection.
        /// Calls 1000, 2000 and so on force a reconnect even when the connection is healthy.
        /// </summary>
        internal Novell.Directory.Ldap.LdapConnection Get()
        {
            mLdapConnCounter++;

            bool restart =
                (mLdapConnCounter % MAX_CONN_USAGE_BEFORE_REBOOT) == 0;

            if (!restart && (mConnection != null) &&
                mConnection.Connected && mConnection.Bound)
                return mConnection;

            // Timing and logging cover only the reconnect path. The finally block logs even when
            // the reconnect throws.
            int rebootStartTime = Environment.TickCount;

            try
            {
                if (mConnection != null)
                    LdapOperations.DisconnectConnection(mConnection);

                try
                {
                    mConnection = CreateAndConnect(mConnSettings);
                    return mConnection;
                }
                catch (Exception)
                {
                    // Clearing the field makes the next Get skip disconnecting a broken object and
                    // simply try again.
                    mConnection = null;
                    throw;
                }
            }
            finally
            {
                mLog.InfoFormat(
                    "Ldap connection rebooted in {0} ms (usage count: {1})",
                    Environment.TickCount - rebootStartTime,
                    mLdapConnCounter);
            }
        }

        /// <summary>
        /// The field is not cleared here. A later Get reuses the object only if it still reports
        /// itself connected and bound; otherwise it reconnects.
        /// </summary>
        internal void Disconnect()
        {
            if (mConnection == null)
                return;

            if (mConnection.Connected)
                LdapOperations.DisconnectConnection(mConnection);
        }

        /// <summary>
        /// Tries up to five fresh connections, sleeping 100, 200, 300, 400 and 500 ms after each
        /// failure, so up to 1.5 s of waiting in total. After all five fail, it throws a
        /// CmException built from the last error.
        /// </summary>
        static Novell.Directory.Ldap.LdapConnection CreateAndConnect(LdapConnectionSettings connSettings)
        {
            Exception lastException = null;
            for (int i = 0; i < 5; ++i)
            {
                Novell.Directory.Ldap.LdapConnection conn =
                    new Novell.Directory.Ldap.LdapConnection();

                try
                {
                    LdapOperations.Connect(conn, connSettings, new LdapConstraints(), true);
                    return conn;
                }
                catch (Exception e)
                {
                    if (conn.Connected)
                        LdapOperations.DisconnectConnection(conn);

                    LdapExceptionLogger.LogError(e, "Reconnect");
                    mLog.WarnFormat("Unable to connect to LDAP. Trying again ({0}/5)", i + 1);

                    string exceptionMsg = e.Message;
                    // Errors mentioning freeWriteSemaphore are replaced with a friendlier retry
                    // message before being wrapped.
                    if (e.Message.IndexOf("freeWriteSemaphore") >= 0)
                        exceptionMsg = "Can't connect to the LDAP server. It might be a temporary network issue. Please try again. If the problem persists contact your administration or Plastic SCM support.";
                    lastException = new CmException("LDAP_EXCEPTION", exceptionMsg);

                    Thread.Sleep(100 * (i + 1));
                }
            }

            if (lastException != null)
                throw lastException;

            return null;
        }

        const int MAX_CONN_USAGE_BEFORE_REBOOT = 1000;

        static readonly ILog mLog = LogManager.GetLogger("LdapProvider");

        long mLdapConnCounter;
        Novell.Directory.Ldap.LdapConnection mConnection;
        readonly LdapConnectionSettings mConnSettings;
    }
}
