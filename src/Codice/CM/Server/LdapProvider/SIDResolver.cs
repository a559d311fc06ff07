using Codice.CM.Common;
using Codice.CM.SEIDInfo;
using Codice.LogWrapper;
using Novell.Directory.Ldap;
using System;

namespace Codice.CM.Server.LdapProvider
{
    /// <summary>
    /// Utility to resolve names from SIDs and viceversa
    /// </summary>
    internal static class SIDResolver
    {
        /// <summary>
        /// Obtains the name related to a sid
        /// </summary>
        /// <param name="SID">The sid</param>
        /// <param name="connection">The ldap connection</param>
        /// <param name="connectionSettings">The ldap connection settings</param>
        /// <param name="timeoutConstraint">The search constraints</param>
        /// <returns>The name related to the sid, the sid itself if it is not found</returns>
        internal static string GetNameFromSID(
            string SID,
            LdapConnection connection,
            LdapConnectionSettings connectionSettings,
            LdapSearchConstraints timeoutConstraint,
            string displayNameAttribute
            )
        {
            // Never throws: any failure, missing entry or missing display name returns the SID
            // itself.
            int tick = Environment.TickCount;
            try
            {
                // The SID is converted to the form the objectSid filter expects before being
                // placed in the filter.
                string filter =
                    "(" + "objectSid" + "="
                    + AttributeResolver.GetSIDFilterFormat(SID) + ")";

                // The connection is checked before the search so that a dropped connection is
                // restored first.
                LdapOperations.EnsureConnectionIsAlive(
                    connection,
                    connectionSettings,
                    timeoutConstraint);

                ILdapSearchResults results = LdapOperations.SearchWithoutProcessResult(
                    connection, connectionSettings, filter, timeoutConstraint);

                if (results == null)
                    return SID;

                // Both an empty result set and one with no pending entries count as "not found".
                if (!results.HasMore() || results.Count == 0)
                    return SID;

                LdapEntry entry = LdapOperations.GetNextEntry(results);

                if (entry == null)
                    return SID;

                string str = AttributeResolver.GetActiveDirectoryEntryDisplayName(entry, displayNameAttribute);
                mLog.InfoFormat("Name from SID '{0}' ({1}) resolved in {2} ms",
                    SID, str, Environment.TickCount - tick);
                // A null display name falls back to the SID, so callers always get a non-null
                // string.
                return str == null ? SID : str;
            }
            catch (Exception e)
            {
                LdapExceptionLogger.LogError(e, null);
                // All exceptions are logged and swallowed here, unlike GetSIDFromName, which
                // rethrows LDAP errors.
                return SID;
            }
        }
        /// <summary>
        /// Obtains the name of a member taking into account if LDAP is running in Active Directory or not
        /// </summary>
        /// <param name="memberName">The member to resolve</param>
        /// <param name="connection">The ldap connection</param>
        /// <param name="connectionSettings">The ldap connection settings</param>
        /// <param name="timeoutConstraint">The search constraints</param>
        /// <returns>The sid that identifies the member, null if the member is not found</returns>
        internal static string GetSIDFromName(
            string memberName,
            LdapConnection connection,
            LdapConnectionSettings connectionSettings,
            LdapSearchConstraints timeoutConstraint,
            string userDisplayNameAttribute,
            string nameFilterOverride)
        {
            // Returns null when nothing matches or the server answers with a referral. Other LDAP
            // errors become CmException.
            int tick = Environment.TickCount;
            try
            {
                LdapOperations.EnsureConnectionIsAlive(
                    connection,
                    connectionSettings,
                    timeoutConstraint);

                // The name is escaped once here. NameFilter inserts values as given, so the
                // escaping must happen before this call.
                string nameFilter = NameFilter.BuildMemberNameFilter(
                    AttributeResolver.ScapeFilterToken(memberName),
                    userDisplayNameAttribute,
                    nameFilterOverride,
                    connectionSettings.TypeOfServer);

                ILdapSearchResults results = LdapOperations.SearchWithoutProcessResult(
                    connection, connectionSettings, nameFilter, timeoutConstraint);

                // Several entries can match the OR filter, so the best match is taken, as at sign-in,
                // and not the server's first result.
                LdapEntry entry = NameFilter.GetBestLdapEntryForNameFilter(
                    LdapOperations.GetLdapEntriesFromLdapSearchResults(results),
                    userDisplayNameAttribute,
                    memberName);

                if (entry == null)
                {
                    mLog.DebugFormat("SID from name '{0}' couldn't be resolved", memberName);
                    return null;
                }

                string sid = AttributeResolver.GetEntrySid(entry);
                mLog.DebugFormat("SID from name '{0}' ({1}) resolved in {2} ms",
                    memberName, sid, Environment.TickCount - tick);
                return sid;
            }
            catch (LdapReferralException)
            {
                // A referral counts as "not found". This catch must stay above the LdapException
                // catch that it derives from.
                return null;
            }
            catch (LdapException ex)
            {
                LdapExceptionLogger.LogError(ex, null);
                throw new CmException("LDAP_EXCEPTION", ex.Message);
            }
        }

        /// <summary>
        /// The singleton logger instance.
        /// </summary>
        private static readonly ILog mLog = LogManager.GetLogger("LdapProvider");
    }
}
