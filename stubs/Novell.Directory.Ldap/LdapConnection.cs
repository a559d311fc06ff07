// Stand-in for Novell.Directory.Ldap.LdapConnection (the Novell LDAP library is not served on
// NuGet): connects, binds, searches and reads through System.DirectoryServices.Protocols, which
// talks to the server through the system's OpenLDAP library.
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Net.Sockets;

using Sdp = System.DirectoryServices.Protocols;

namespace Novell.Directory.Ldap
{
    public class LdapConnection : IDisposable
    {
        public const int ScopeBase = 0;
        public const int ScopeOne = 1;
        public const int ScopeSub = 2;

        public bool SecureSocketLayer { get; set; }

        public bool Connected { get { return mConnection != null; } }

        public bool Bound { get; private set; }

        public bool Tls { get; private set; }

        /// <summary>
        /// Checks that the server answers on host:port and opens the session. The bind comes
        /// later, through Bind.
        /// </summary>
        public void Connect(string host, int port)
        {
            if (Connected)
                Disconnect();

            // The probe socket is closed again at once. Unlike Novell's Connect, which keeps the
            // socket it opened, the System.DirectoryServices.Protocols session opens its own
            // connection only at the first Bind or request. A server that drops in between
            // therefore fails there, not here.
            CheckServerIsReachable(host, port);

            Sdp.LdapConnection connection = new Sdp.LdapConnection(
                new LdapDirectoryIdentifier(host, port, false, false));

            connection.SessionOptions.ProtocolVersion = 3;

            if (SecureSocketLayer)
                connection.SessionOptions.SecureSocketLayer = true;

            mConnection = connection;
            Bound = false;
        }

        public void StartTls()
        {
            CheckConnected();

            try
            {
                mConnection.SessionOptions.StartTransportLayerSecurity(null);
                Tls = true;
            }
            catch (Exception e)
            {
                throw ToLdapException(e);
            }
        }

        /// <summary>
        /// Where the platform can't end TLS on a live session, TLS ends with the session itself
        /// on Disconnect.
        /// </summary>
        public void StopTls()
        {
            if (!Tls)
                return;

            try
            {
                mConnection?.SessionOptions.StopTransportLayerSecurity();
            }
            catch (PlatformNotSupportedException)
            {
            }
            finally
            {
                Tls = false;
            }
        }

        /// <summary>
        /// A null or empty dn and password make an anonymous bind; else a simple bind with them.
        /// </summary>
        public void Bind(string dn, string passwd, LdapConstraints cons)
        {
            CheckConnected();
            ApplyConstraints(cons);

            Bound = false;

            try
            {
                if (string.IsNullOrEmpty(dn) && string.IsNullOrEmpty(passwd))
                {
                    mConnection.AuthType = AuthType.Anonymous;
                    mConnection.Bind();
                }
                else
                {
                    mConnection.AuthType = AuthType.Basic;
                    mConnection.Bind(new NetworkCredential(dn ?? string.Empty, passwd ?? string.Empty));
                }

                Bound = true;
            }
            catch (Exception e)
            {
                throw Fail(e);
            }
        }

        public void Bind(string dn, string passwd)
        {
            Bind(dn, passwd, null);
        }

        /// <summary>
        /// attrs null asks for every attribute. The whole result is received here; an error that
        /// ends the search after some entries (such as the size limit) is handed over by the
        /// results after those entries.
        /// </summary>
        public ILdapSearchResults Search(
            string @base,
            int scope,
            string filter,
            string[] attrs,
            bool typesOnly,
            LdapSearchConstraints cons)
        {
            CheckConnected();
            ApplyConstraints(cons);

            SearchRequest request = new SearchRequest(@base, filter, ToSearchScope(scope), attrs);
            request.TypesOnly = typesOnly;

            PageResultRequestControl pageControl = null;

            if (cons != null)
            {
                request.SizeLimit = cons.MaxResults;

                if (cons.ServerTimeLimit > 0)
                    request.TimeLimit = TimeSpan.FromSeconds(cons.ServerTimeLimit);

                // Novell uses BatchSize only to set how many results the client buffers at a time.
                // Here a value above 1 instead asks the server for paged results of that size, and
                // the loop below follows the returned cookie until the last page.
                if (cons.BatchSize > 1)
                {
                    pageControl = new PageResultRequestControl(cons.BatchSize);
                    pageControl.IsCritical = false;
                    request.Controls.Add(pageControl);
                }
            }

            List<LdapEntry> entries = new List<LdapEntry>();

            try
            {
                while (true)
                {
                    SearchResponse response = (SearchResponse)mConnection.SendRequest(request);
                    AddEntries(response, entries);

                    byte[] cookie = GetNextPageCookie(response);
                    if (pageControl == null || cookie == null || cookie.Length == 0)
                        break;

                    pageControl.Cookie = cookie;
                }
            }
            catch (DirectoryOperationException e)
            {
                // The entries received before the error are kept, and the error follows them.
                AddEntries(e.Response as SearchResponse, entries);
                return new LdapSearchResults(entries, ToLdapException(e));
            }
            catch (Exception e)
            {
                throw Fail(e);
            }

            return new LdapSearchResults(entries, null);
        }

        /// <summary>
        /// Reads the entry named dn; throws LdapException (NoSuchObject) when there is none.
        /// </summary>
        public LdapEntry Read(string dn, LdapSearchConstraints cons)
        {
            ILdapSearchResults results = Search(
                dn, ScopeBase, "(objectClass=*)", null, false, cons);

            LdapEntry entry = results.Next();

            if (entry == null)
            {
                throw new LdapException(
                    "No such object", LdapException.NoSuchObject, dn);
            }

            return entry;
        }

        public void Disconnect()
        {
            Sdp.LdapConnection connection = mConnection;

            mConnection = null;
            Bound = false;
            Tls = false;

            if (connection != null)
                connection.Dispose();
        }

        public void Dispose()
        {
            Disconnect();
        }

        void CheckConnected()
        {
            if (mConnection == null)
            {
                throw new LdapException(
                    "Not connected to an LDAP server", LdapException.ConnectError, null);
            }
        }

        void ApplyConstraints(LdapConstraints cons)
        {
            if (cons == null)
                return;

            // Here TimeLimit becomes the timeout of the whole session and stays set for later
            // operations, including those whose constraints carry no time limit. Novell applies a
            // constraint's time limit only to the operation it is passed with.
            if (cons.TimeLimit > 0)
                mConnection.Timeout = TimeSpan.FromMilliseconds(cons.TimeLimit);

            try
            {
                mConnection.SessionOptions.ReferralChasing = cons.ReferralFollowing ?
                    ReferralChasingOptions.All : ReferralChasingOptions.None;
            }
            catch (Exception)
            {
                // The platform's library keeps its own referral setting.
            }
        }

        /// <summary>
        /// A session the server dropped is closed here, so Connected turns false and the next
        /// user reconnects, as with a closed socket.
        /// </summary>
        LdapException Fail(Exception e)
        {
            LdapException result = ToLdapException(e);

            if (result.ResultCode == LdapException.ServerDown ||
                result.ResultCode == LdapException.ConnectError)
            {
                Disconnect();
            }

            return result;
        }

        static void CheckServerIsReachable(string host, int port)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    if (!client.ConnectAsync(host, port).Wait(CONNECT_TIMEOUT_MS))
                        throw new TimeoutException(string.Format(
                            "Timed out connecting to {0}:{1}", host, port));
                }
            }
            catch (Exception e)
            {
                Exception root = e is AggregateException ? e.InnerException : e;

                throw new LdapException(
                    string.Format("Unable to connect to {0}:{1}", host, port),
                    LdapException.ConnectError,
                    root.Message,
                    root);
            }
        }

        static void AddEntries(SearchResponse response, List<LdapEntry> entries)
        {
            if (response == null)
                return;

            foreach (SearchResultEntry entry in response.Entries)
                entries.Add(LdapEntry.FromSearchResultEntry(entry));
        }

        static byte[] GetNextPageCookie(SearchResponse response)
        {
            foreach (DirectoryControl control in response.Controls)
            {
                PageResultResponseControl pageResponse = control as PageResultResponseControl;
                if (pageResponse != null)
                    return pageResponse.Cookie;
            }

            return null;
        }

        static SearchScope ToSearchScope(int scope)
        {
            switch (scope)
            {
                case ScopeBase:
                    return SearchScope.Base;
                case ScopeOne:
                    return SearchScope.OneLevel;
                // Any scope other than 0 and 1 becomes a subtree search here, whereas Novell sends
                // the scope number to the server unchanged.
                default:
                    return SearchScope.Subtree;
            }
        }

        static LdapException ToLdapException(Exception e)
        {
            if (e is LdapException ldapException)
                return ldapException;

            if (e is DirectoryOperationException operationException &&
                operationException.Response != null)
            {
                if (operationException.Response.ResultCode == ResultCode.Referral)
                {
                    return new LdapReferralException(
                        e.Message, operationException.Response.ErrorMessage, e);
                }

                return new LdapException(
                    e.Message,
                    (int)operationException.Response.ResultCode,
                    operationException.Response.ErrorMessage,
                    e);
            }

            if (e is Sdp.LdapException protocolException)
            {
                return new LdapException(
                    e.Message,
                    protocolException.ErrorCode,
                    protocolException.ServerErrorMessage,
                    e);
            }

            return new LdapException(e.Message, OTHER_ERROR, null, e);
        }

        const int CONNECT_TIMEOUT_MS = 10000;
        const int OTHER_ERROR = 80;

        Sdp.LdapConnection mConnection;
    }
}
