/*
 * Manages the LDAP connection lifecycle: opening sockets with SSL or StartTLS, binding anonymously
 * or with credentials, running subtree searches and reads, and checking whether user or server
 * credentials are accepted. Connect picks the transport and BindConnection picks the identity.
 * EnsureConnectionIsAlive combines both, so every search first reconnects or rebinds a dropped
 * connection. User credential checks open a throwaway connection, while the server check and
 * BindConnection can write a resolved distinguished name back into the shared
 * LdapConnectionSettings for later binds. Failures are mostly logged through LdapExceptionLogger
 * and rethrown as CmException keys such as INVALID_CREDENTIALS.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Novell.Directory.Ldap;

using Codice.CM.Common;
using Codice.CM.SEIDInfo;
using Codice.LogWrapper;

namespace Codice.CM.Server.LdapProvider
{
    internal static class LdapOperations
    {
        /// <summary>
        /// Wraps the transport connect and the bind in separate try blocks, so the logs tell a bad
        /// server apart from bad credentials. With bThrowException false, both failures are only
        /// logged and the method returns normally, and the bind is still attempted after a failed
        /// connect.
        /// </summary>
        internal static void Connect(
            LdapConnection connection,
            LdapConnectionSettings connSettings,
            LdapConstraints timeoutConstraints,
            bool bThrowException)
        {
            string mLdapServer = connSettings.Server;

            try
            {
                Connect(connection, connSettings.Server, connSettings.Port, connSettings.UseStartTls);
            }
            catch (Exception ex)
            {
                mLog.FatalFormat("Could not connect to LDAP server. Invalid server {0}",
                    mLdapServer);

                LdapExceptionLogger.LogError(ex, "Connect " + mLdapServer);

                if (bThrowException)
                    throw;
            }

            try
            {
                BindConnection(connection, connSettings, timeoutConstraints);
            }
            catch (Exception ex)
            {
                mLog.FatalFormat("Could not connect to LDAP server. " +
                    "Invalid credentials tryingto log-in into {0}: {1}",
                    mLdapServer, ex.Message);

                LdapExceptionLogger.LogError(ex, "BindConnection " + mLdapServer);

                if (bThrowException)
                    throw;
            }
        }

        /// <summary>
        /// Validates the settings end to end on a fresh connection that is disconnected before
        /// returning. A connect failure becomes INVALID_SERVER; every later failure, including
        /// NO_SUCH_USER and the unsupported-type exception, is caught below and rethrown as
        /// INVALID_CREDENTIALS carrying the original message.
        /// </summary>
        internal static void TestConnection(
            LdapConnectionSettings connectionSettings,
            LdapSearchConstraints timeoutConstraint,
            string userDisplayNameAttribute,
            string nameFilterOverride)
        {
            int start = Environment.TickCount;

            mLog.DebugFormat("Testing connection");

            LdapConnection connection = new LdapConnection();

            try
            {
                Connect(
                    connection,
                    connectionSettings.Server,
                    connectionSettings.Port,
                    connectionSettings.UseStartTls);
            }
            catch (Exception ex)
            {
                LdapExceptionLogger.LogError(ex, "TestConnection");

                // This catch sits outside the try/finally below, so the connection must be closed
                // here before throwing.
                DisconnectConnection(connection);

                throw new CmException("INVALID_SERVER", connectionSettings.Server);
            }

            try
            {
                BindConnection(connection, connectionSettings, timeoutConstraint);

                // For Active Directory a successful bind is not enough: the configured user name
                // must also be found by a member search.
                if (connectionSettings.TypeOfServer == TypeOfLDAPServer.AD)
                {
                    ILdapSearchResults results = SearchWithoutProcessResult(
                        connection,
                        connectionSettings,
                        NameFilter.BuildMemberNameFilter(
                            connectionSettings.UserName,
                            userDisplayNameAttribute,
                            nameFilterOverride,
                            connectionSettings.TypeOfServer),
                        timeoutConstraint);

                    LdapEntry bestEntry = NameFilter.GetBestLdapEntryForNameFilter(
                        GetLdapEntriesFromLdapSearchResults(results),
                        userDisplayNameAttribute,
                        connectionSettings.UserName);

                    if (bestEntry == null)
                        throw new CmException("NO_SUCH_USER", connectionSettings.UserName);

                    return;
                }

                // Plain LDAP instead resolves the user's distinguished name if needed and rebinds
                // with it; any other server type is rejected.
                if (connectionSettings.TypeOfServer == TypeOfLDAPServer.LDAP)
                {
                    CheckLdapAccessForServer(
                        connection,
                        connectionSettings,
                        timeoutConstraint,
                        userDisplayNameAttribute,
                        nameFilterOverride);
                }
                else
                {
                    throw new NotSupportedException(
                        string.Format("LDAP server type {0} is not supported.",
                                      connectionSettings.TypeOfServer));
                }
            }
            catch (Exception ex)
            {
                LdapExceptionLogger.LogError(ex, "TestConnection");
                throw new CmException("INVALID_CREDENTIALS", ex.Message);
            }
            finally
            {
                DisconnectConnection(connection);

                mLog.DebugFormat("Connection testing finished in {0} ms",
                    Environment.TickCount - start);
            }
        }

        /// <summary>
        /// Verifies a user's password by binding on a separate connection, so the caller's shared
        /// connection keeps its own identity. An empty password is refused before any network call,
        /// and every failure is rethrown as INVALID_CREDENTIALS.
        /// </summary>
        internal static void CheckLdapAccessForUser(
            LdapConnectionSettings serverConnectionSettings,
            LdapSearchConstraints timeoutConstraints,
            string userName,
            string userDistinguishedName,
            string clearPassword)
        {
            int start = Environment.TickCount;

            mLog.DebugFormat("Checking LDAP access for user {0}", userName);

            try
            {
                // An empty password must be refused here because LDAP treats a bind with a name
                // and an empty password as unauthenticated, which can succeed without proving the
                // password.
                if (String.IsNullOrEmpty(clearPassword))
                    throw new CmException("LDAP_EMPTY_PASSWORD");

                LdapConnectionSettings userConnectionSettings = LdapConnectionSettings.BuildForUser(
                    userName, clearPassword, userDistinguishedName, serverConnectionSettings);

                CheckAccessOnNewConnection(userConnectionSettings, timeoutConstraints);
            }
            catch (Exception ex)
            {
                LdapExceptionLogger.LogError(ex, "LDAP CheckLdapAccess");
                throw new CmException("INVALID_CREDENTIALS", ex.Message);
            }
            finally
            {
                mLog.DebugFormat("LDAP access for user {0} checked in {1} ms",
                    userName,
                    Environment.TickCount - start);
            }
        }

        /// <summary>
        /// Runs on the test connection after BindConnection. If no distinguished name is
        /// configured, it looks one up by searching with the current bind and stores it in the
        /// settings. It then rebinds the same connection with that name and the configured
        /// password; failures become INVALID_CREDENTIALS.
        /// </summary>
        static void CheckLdapAccessForServer(
            LdapConnection lockedConnection,
            LdapConnectionSettings serverConnectionSettings,
            LdapSearchConstraints timeoutConstraints,
            string userDisplayNameAttribute,
            string nameFilterOverride)
        {
            int start = Environment.TickCount;

            mLog.Debug("Checking LDAP access for server");

            try
            {
                if (!serverConnectionSettings.IsUserDistinguishedNameAvailable())
                {
                    // SetUserDistinguishedName changes the passed settings object, so the found
                    // name persists for any later use of those settings.
                    serverConnectionSettings.SetUserDistinguishedName(
                        FindLdapUserDistinguishedName(
                            lockedConnection,
                            serverConnectionSettings,
                            timeoutConstraints,
                            serverConnectionSettings.UserName,
                            userDisplayNameAttribute,
                            nameFilterOverride));
                }

                lockedConnection.Bind(
                    serverConnectionSettings.UserDistinguishedName,
                    serverConnectionSettings.Password,
                    timeoutConstraints);
            }
            catch (Exception ex)
            {
                LdapExceptionLogger.LogError(ex, "LDAP CheckLdapAccess");
                throw new CmException("INVALID_CREDENTIALS", ex.Message);
            }
            finally
            {
                mLog.DebugFormat("LDAP access for server checked in {0} ms",
                    Environment.TickCount - start);
            }
        }

        /// <summary>
        /// Same flow as CheckLdapAccessForUser, except that an LdapException matching
        /// IsWorkstationException returns normally and so counts as a correct password.
        /// </summary>
        internal static void CheckActiveDirectoryAccessForUser(
            LdapConnectionSettings serverConnectionSettings,
            LdapSearchConstraints timeoutConstraints,
            string userName,
            string userDistinguishedName,
            string clearPassword)
        {
            int start = Environment.TickCount;

            mLog.DebugFormat("Checking AD access for user {0}", userName);

            try
            {
                if (String.IsNullOrEmpty(clearPassword))
                    throw new CmException("LDAP_EMPTY_PASSWORD");

                LdapConnectionSettings userConnectionSettings = LdapConnectionSettings.BuildForUser(
                    userName, clearPassword, userDistinguishedName, serverConnectionSettings);

                CheckAccessOnNewConnection(userConnectionSettings, timeoutConstraints);
            }
            catch (LdapException lex)
            {
                if (IsWorkstationException(lex))
                    return;

                LogExceptionAndThrowCmException(lex);
            }
            catch (Exception ex)
            {
                LogExceptionAndThrowCmException(ex);
            }
            finally
            {
                mLog.DebugFormat("AD access for user {0} checked in {1} ms",
                    userName,
                    Environment.TickCount - start);
            }
        }

        /// <summary>
        /// Connects with the user's settings and binds once; the using block disposes the
        /// connection whether the bind succeeds or throws, and exceptions reach the caller
        /// unchanged.
        /// </summary>
        static void CheckAccessOnNewConnection(
            LdapConnectionSettings connectionSettings,
            LdapSearchConstraints timeoutConstraints)
        {
            using (var connection = new LdapConnection())
            {
                Connect(
                    connection,
                    connectionSettings.Server,
                    connectionSettings.Port,
                    connectionSettings.UseStartTls);

                // No exception means the sign-in is correct
                connection.Bind(
                    connectionSettings.UserDistinguishedName,
                    connectionSettings.Password,
                    timeoutConstraints);
            }
        }

        /// <summary>
        /// Runs a search and drains all results into a list; size-limit and other server errors
        /// surface as CmException from the draining step.
        /// </summary>
        internal static List<LdapEntry> Search(
            LdapConnection connection,
            LdapConnectionSettings connectionSettings,
            string filter,
            LdapSearchConstraints searchConstraints)
        {
            ILdapSearchResults result = SearchWithoutProcessResult(
                connection,
                connectionSettings,
                filter,
                searchConstraints);

            return GetLdapEntriesFromLdapSearchResults(result);
        }

        /// <summary>
        /// Returns the unread result set so callers can choose how to drain it. It first reconnects
        /// or rebinds through EnsureConnectionIsAlive, which throws CmException
        /// LDAP_RECONNECT_EXCEPTION if that fails.
        /// </summary>
        internal static ILdapSearchResults SearchWithoutProcessResult(
            LdapConnection connection,
            LdapConnectionSettings connectionSettings,
            string filter,
            LdapSearchConstraints searchConstraints)
        {
            EnsureConnectionIsAlive(connection, connectionSettings, searchConstraints);

            LogSearchParameters(
                connectionSettings.BaseSearch,
                filter,
                searchConstraints.TimeLimit,
                searchConstraints.ServerTimeLimit,
                searchConstraints.ReferralFollowing);

            int start = Environment.TickCount;

            // Searches the whole subtree below BaseSearch; the null attribute list and typesOnly
            // false request attribute values rather than a chosen subset or attribute names only.
            ILdapSearchResults search = connection.Search(
                connectionSettings.BaseSearch,
                LdapConnection.ScopeSub,
                filter,
                null,
                false,
                searchConstraints);

            mLog.DebugFormat("Search without processing results finished in {0} ms",
                Environment.TickCount - start);

            return search;
        }

        /// <summary>
        /// Reads a single entry by distinguished name without the liveness check that searches
        /// perform, so the connection must already be usable.
        /// </summary>
        internal static LdapEntry ReadDn(
                string dn, LdapSearchConstraints constraints, LdapConnection conn)
        {
            LogReadParameters(
                dn,
                constraints.TimeLimit,
                constraints.ServerTimeLimit,
                constraints.ReferralFollowing);

            int start = Environment.TickCount;

            LdapEntry result = conn.Read(dn, constraints);

            mLog.DebugFormat("Read finished in {0} ms",
                Environment.TickCount - start);

            mLog.DebugFormat("Read returned {0} entries",
                result != null ? 1 : 0);

            return result;
        }

        /// <summary>
        /// Rebinds the connection with the configured server credentials; a failure is only logged
        /// at debug level, so the caller gets no signal and the bind state is whatever the failed
        /// attempt left.
        /// </summary>
        internal static void RestoreCredentials(
            LdapConnection conn,
            LdapConnectionSettings connectionSettings,
            LdapSearchConstraints timeoutConstraint)
        {
            try
            {
                conn.Bind(connectionSettings.UserDistinguishedName,
                    connectionSettings.Password, timeoutConstraint);
            }
            catch (Exception ex)
            {
                mLog.DebugFormat("Credentials cannot be restored. Error: {0} {1}",
                    ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Reconnects when the socket is closed and rebinds when the connection is not bound, so
        /// one call can do both; a healthy, bound connection returns after two property checks. Any
        /// failure is logged and becomes LDAP_RECONNECT_EXCEPTION naming the server.
        /// </summary>
        internal static void EnsureConnectionIsAlive(
            LdapConnection connection,
            LdapConnectionSettings connectionSettings,
            LdapConstraints timeoutConstraints)
        {
            int start = Environment.TickCount;

            bool bHasReconnected = false;
            try
            {
                if (!connection.Connected)
                {
                    Connect(connection,
                        connectionSettings.Server,
                        connectionSettings.Port,
                        connectionSettings.UseStartTls);

                    bHasReconnected = true;
                }
                
                // Returning here skips the timing log unless a reconnect already happened just
                // above.
                if (connection.Bound)
                    return;

                BindConnection(connection, connectionSettings, timeoutConstraints);
                bHasReconnected = true;
            }
            catch (Exception ex)
            {
                LdapExceptionLogger.LogError(ex);
                throw new CmException("LDAP_RECONNECT_EXCEPTION", connectionSettings.Server);
            }
            finally
            {
                // Timing is logged only when some work was done; the finally also runs when the
                // catch throws, so a failed rebind after a reconnect is still timed.
                if (bHasReconnected)
                {
                    mLog.DebugFormat(
                        "EnsureConnectionIsAlive took {0} ms",
                        Environment.TickCount - start);
                }
            }
        }

        /// <summary>
        /// Returns the next entry, or null after logging when the server reports an LdapException;
        /// other exception types reach the caller.
        /// </summary>
        internal static LdapEntry GetNextEntry(ILdapSearchResults result)
        {
            try
            {
                return result.Next();
            }
            catch (LdapException ex)
            {
                LdapExceptionLogger.LogError(ex);
            }

            return null;
        }

        /// <summary>
        /// Drains the result set, skipping null entries and referrals. Any other LdapException is
        /// logged, and ManageLdapException then always throws, so one server error aborts the drain
        /// and the entries read so far are discarded.
        /// </summary>
        internal static List<LdapEntry> GetLdapEntriesFromLdapSearchResults(ILdapSearchResults search)
        {
            int start = Environment.TickCount;

            List<LdapEntry> result = new List<LdapEntry>();

            while (search.HasMore())
            {
                try
                {
                    LdapEntry nextEntry = search.Next();

                    if (nextEntry == null)
                        continue;

                    result.Add(nextEntry);
                }
                catch (LdapReferralException)
                {
                    // ignore, not supported
                }
                catch (LdapException ex)
                {
                    LdapExceptionLogger.LogError(ex);
                    ManageLdapException(ex);
                }
            }

            mLog.DebugFormat("LdapSearchResult processed in {0} ms", Environment.TickCount - start);

            return result;
        }

        internal static void DisconnectConnection(LdapConnection connection)
        {
            try
            {
                // StopTls runs before Disconnect on TLS connections; if it fails, the method
                // returns early and Disconnect is not called.
                if (connection.Tls)
                    connection.StopTls();
            }
            catch (Exception ex)
            {
                LdapExceptionLogger.LogError(ex, "StopTls Failed");
                return;
            }

            try
            {
                // Disconnect errors are logged and swallowed, so cleanup in callers such as
                // TestConnection's finally block is not interrupted by them.
                connection.Disconnect();
                mLog.InfoFormat("Disconnecting connection");
            }
            catch (Exception ex)
            {
                LdapExceptionLogger.LogError(ex, "Disconnecting connection");
            }
        }

        static bool IsWorkstationException(LdapException lex)
        {
            // Note:
            // -There is an AD bug. It doesn't allow you to sign-in if the user
            //  doesn't have permissions to access the code: only error 49, data 531
            // -In this case we consider the password is valid because:
            //   http://support.microsoft.com/kb/111545/es
            // "The valid logon hours specify when the user can log on
            // to a server or domain. LOGON_WKSTA_RESTRICTION indicates that
            // the user has attempted to log on outside these hours. If the
            // account-not-password flag is enabled (accountFlags set to
            // ADS_ACCOUNTDISABLE or ADS_NORMAL_ACCOUNT), and the password
            // corresponds to the client-provided password, the return value
            // equals LOGON_FAILURE, and it indicates that the caller has
            // provided a valid password, but the caller is not permitted to
            // log on at the server because of logon hour restrictions.
            // This lets the client know that they are in control of a valid
            // account , but they are simply unable to log on at the moment."
            if (lex.ResultCode != 49)
                return false;

            // LdapErrorMessage is searched as plain text, so the match depends on the server
            // including that fragment in its message.
            return lex.LdapErrorMessage.Contains("data 531");
        }

        /// <summary>
        /// Chooses the transport by port and flag: port 636 always uses SSL from the first byte and
        /// ignores useStartTls; otherwise StartTLS is tried when requested, and plain text is used
        /// when it is not.
        /// </summary>
        static void Connect(LdapConnection connection, string host, int port, bool useStartTls)
        {
            if (port == 636)
            {
                connection.SecureSocketLayer = true;
                connection.Connect(host, port);
                return;
            }

            // TryConnectWithStartTls either returns true or throws, so the plain Connect below
            // runs only when StartTLS was not requested.
            if (useStartTls && TryConnectWithStartTls(connection, host, port))
                return;

            connection.Connect(host, port);
        }

        /// <summary>
        /// Opens a plain connection and upgrades it in place; if the upgrade fails, the connection
        /// is disconnected before rethrowing, so no unencrypted socket is left open.
        /// </summary>
        static bool TryConnectWithStartTls(LdapConnection connection, string host, int port)
        {
            connection.Connect(host, port);

            try
            {
                connection.StartTls();

                return true;
            }
            catch (Exception ex)
            {
                LdapExceptionLogger.LogError(ex, "Attempting StartTls");

                connection.Disconnect();

                throw;
            }
        }

        /// <summary>
        /// Shared by both catch blocks of CheckActiveDirectoryAccessForUser; it always throws, so
        /// control never returns to them.
        /// </summary>
        static void LogExceptionAndThrowCmException(Exception ex)
        {
            LdapExceptionLogger.LogError(ex, "AD GetUserIdFromNameUsingCredentials");
            throw new CmException("INVALID_CREDENTIALS", ex.Message);
        }

        /// <summary>
        /// Returns only the Dn of the entry FindLdapUserEntry picks, and lets its NO_SUCH_USER
        /// exception propagate.
        /// </summary>
        internal static string FindLdapUserDistinguishedName(
            LdapConnection conn,
            LdapConnectionSettings connSettings,
            LdapSearchConstraints timeoutConstraints,
            string user,
            string userDisplayNameAttribute,
            string nameFilterOverride)
        {
            return FindLdapUserEntry(
                conn,
                connSettings,
                timeoutConstraints,
                user,
                userDisplayNameAttribute,
                nameFilterOverride).Dn;
        }

        /// <summary>
        /// Looks the user up in two passes. The first uses the configured member filter, with
        /// NameFilter choosing the best match. If that picks nothing, an exact cn filter is used,
        /// and it must match exactly one entry.
        /// </summary>
        internal static LdapEntry FindLdapUserEntry(
            LdapConnection conn,
            LdapConnectionSettings connSettings,
            LdapSearchConstraints timeoutConstraints,
            string user,
            string userDisplayNameAttribute,
            string nameFilterOverride)
        {
            string nameFilter = NameFilter.BuildMemberNameFilter(
                user,
                userDisplayNameAttribute,
                nameFilterOverride,
                connSettings.TypeOfServer);

            ILdapSearchResults results = SearchWithoutProcessResult(
                conn,
                connSettings,
                nameFilter,
                timeoutConstraints);

            LdapEntry bestEntry = NameFilter.GetBestLdapEntryForNameFilter(
                GetLdapEntriesFromLdapSearchResults(results),
                userDisplayNameAttribute,
                user);

            if (bestEntry != null)
                return bestEntry;

            // The user name is escaped before it is placed in the filter, so characters such as *
            // or ( are matched literally instead of acting as wildcards or grouping.
            nameFilter = "(cn=" + EscapeFilterValue(user) + ")";

            results = SearchWithoutProcessResult(
                conn,
                connSettings,
                nameFilter,
                timeoutConstraints);

            List<LdapEntry> resultEntries = GetLdapEntriesFromLdapSearchResults(results);

            // Zero or several cn matches are both treated as an unknown user, since picking one of
            // several could resolve the wrong account.
            if (resultEntries.Count != 1)
                throw new CmException("NO_SUCH_USER", user);

            return resultEntries[0];
        }

        /// <summary>
        /// Escapes the filter special characters as a backslash plus two hex digits; for example
        /// "a*(b)" becomes "a\2a\28b\29". Null or empty input is returned as is.
        /// </summary>
        static string EscapeFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            StringBuilder escaped = new StringBuilder(value.Length);

            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\':
                        escaped.Append("\\5c");
                        break;
                    case '*':
                        escaped.Append("\\2a");
                        break;
                    case '(':
                        escaped.Append("\\28");
                        break;
                    case ')':
                        escaped.Append("\\29");
                        break;
                    case '\0':
                        escaped.Append("\\00");
                        break;
                    default:
                        escaped.Append(c);
                        break;
                }
            }

            return escaped.ToString();
        }

        /// <summary>
        /// Binds anonymously when allowed, falling back to credentials only for the result codes
        /// IsAuthenticationRequired lists; other anonymous-bind errors propagate. Without a
        /// configured distinguished name, the plain user name is used as the bind name. On success
        /// it is saved into the settings as the distinguished name, so later binds through these
        /// settings reuse it.
        /// </summary>
        static void BindConnection(
            LdapConnection connection, LdapConnectionSettings connectionSettings, LdapConstraints timeoutConstraints)
        {
            if (connectionSettings.IsAnonymousAccessAllowed)
            {
                try
                {
                    connection.Bind(null, null, timeoutConstraints);

                    mLog.DebugFormat("Binding anonymous connection");
                    return;
                }
                catch (LdapException lex)
                {
                    // This exception happens if the usage of the anonymous bind is disabled
                    // Code:8. Server message:'Strong(er) authentication required'
                    if (!IsAuthenticationRequired(lex.ResultCode))
                        throw;

                    mLog.DebugFormat("Anonymous connection not allowed. " +
                        "We will try to use authenticated connection. Code:{0}. Server message:'{1}'",
                        lex.ResultCode, lex.LdapErrorMessage);
                }
            }

            if (!connectionSettings.IsUserDistinguishedNameAvailable())
            {
                mLog.DebugFormat("Authenticated Connection needed, but user distinguished name" +
                    "is not configured. Trying with the user name {0}.",
                    connectionSettings.UserName);

                connection.Bind(
                    connectionSettings.UserName,
                    connectionSettings.Password,
                    timeoutConstraints);

                // Reached only when the bind above did not throw, so only a name the server
                // accepted is stored.
                connectionSettings.SetUserDistinguishedName(connectionSettings.UserName);
                return;
            }

            // Sign-in with user distingishedName
            connection.Bind(
                connectionSettings.UserDistinguishedName,
                connectionSettings.Password,
                timeoutConstraints);

            mLog.DebugFormat("Binding authenticated connection");
        }

        /// <summary>
        /// Lists the result codes after which an anonymous bind failure still allows a credentialed
        /// retry; any other code makes BindConnection rethrow.
        /// </summary>
        static bool IsAuthenticationRequired(int ldapErrorCode)
        {
            switch (ldapErrorCode)
            {
                case 48:
                case 53:
                case 86:
                case 7:
                case 8:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Always throws: a size-limit result maps to its own CmException key, and every other
        /// error maps to LDAP_SERVER with the server message.
        /// </summary>
        static void ManageLdapException(LdapException ex)
        {
            if (ex.ResultCode == LdapException.SizeLimitExceeded)
                throw new CmException("SIZELIMIT_EXCEEDED");

            throw new CmException("LDAP_SERVER", ex.Message);
        }

        /// <summary>
        /// Logs search settings at debug level; TimeLimit is labelled in milliseconds and
        /// ServerTimeLimit in seconds.
        /// </summary>
        static void LogSearchParameters(
            string searchBase,
            string filter,
            int clientTimeoutMilliseconds,
            int serverTimeoutSeconds,
            bool referralFollowing)
        {
            mLog.DebugFormat("Search base    {0}", searchBase);
            mLog.DebugFormat("Filter         {0}", filter);
            mLog.DebugFormat("Client timeout {0} ms", clientTimeoutMilliseconds);
            mLog.DebugFormat("Server timeout {0} seconds", serverTimeoutSeconds);
            mLog.DebugFormat("Referrals      {0}", referralFollowing);
        }

        static void LogReadParameters(
            string dn,
            int clientTimeoutMilliseconds,
            int serverTimeoutSeconds,
            bool referralFollowing)
        {
            mLog.DebugFormat("DN    {0}", dn);
            mLog.DebugFormat("Client timeout {0} ms", clientTimeoutMilliseconds);
            mLog.DebugFormat("Server timeout {0} seconds", serverTimeoutSeconds);
            mLog.DebugFormat("Referrals      {0}", referralFollowing);
        }

        static readonly ILog mLog = LogManager.GetLogger("LdapProvider");
    }
}
