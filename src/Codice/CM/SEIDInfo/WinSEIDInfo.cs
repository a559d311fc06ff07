/*
 * Resolves a Windows account name to its SID string with NTAccount.Translate. Users and groups go
 * through the same lookup, so a group name asked for as a user, or the reverse, still returns its
 * SID. Failures are logged and give null.
 */
using System;
using System.Security.Principal;

using Codice.LogWrapper;

namespace Codice.CM.SEIDInfo
{
    /// <summary>
    /// Ids of the Windows accounts: the SID of the name, as text ("S-1-5-21-...").
    /// </summary>
    public class WinSEIDInfo : ISEIDInfo
    {
        public string GetUserIDFromName(string name)
        {
            return GetSid(name);
        }

        public string GetGroupIDFromName(string name)
        {
            return GetSid(name);
        }

        static string GetSid(string name)
        {
            try
            {
                NTAccount account = new NTAccount(name);
                // Translate throws IdentityNotMappedException when the name is unknown, and the
                // catch turns that into null.
                return account.Translate(typeof(SecurityIdentifier)).Value;
            }
            catch (Exception e)
            {
                mLog.DebugFormat("No Windows account '{0}': {1}", name, e.Message);
                return null;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("WinSEIDInfo");
    }
}
