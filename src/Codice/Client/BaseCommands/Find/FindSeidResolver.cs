/*
 * Resolves users for find queries against one fixed server: the current user comes from that
 * server's stored remote credentials, and user names are turned into SEIDs through UserInfo on the
 * same server.
 */
using Codice.CM.Common;
using static Codice.CM.Common.AttributeChecker;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Find
{
    public class FindSeidResolver : ISeidResolver
    {
        public FindSeidResolver(string server)
        {
            mServer = server;
        }

        SEID ISeidResolver.GetCurrentUser()
        {
            Credentials creds = CmConnection.Get().GetRemoteCreds(mServer);
            // With no stored credentials for the server, the current user is null.
            return (creds == null) ? null : creds.User;
        }

        SEID ISeidResolver.GetSEIDFromName(string userName)
        {
            return UserInfo.Get().GetSeidFromNameOnServer(mServer, userName, false);
        }

        /// <summary>
        /// Set once in the constructor; both lookups send their query to this server.
        /// </summary>
        string mServer;
    }
}
