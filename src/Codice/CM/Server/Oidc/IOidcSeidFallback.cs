/*
 * Resolves users and groups both by SEID and by name. AddOrUpdateKnownName feeds names in, while
 * other members answer membership, group-list and pattern searches as SecurityMember values.
 * ClearCaches drops whatever the implementation holds.
 */
using Codice.CM.Common;

namespace Codice.CM.Server.Oidc
{
    public interface IOidcSeidFallback
    {
        void AddOrUpdateKnownName(string seidData, string displayName);

        bool IsKnownGroup(SEID seid);

        bool IsKnownUser(SEID seid);

        SEID[] GetSeidGroups(SEID seid);

        /// <summary>
        /// isGroup chooses whether the name is resolved as a group or as a user.
        /// </summary>
        SEID GetSeidFromName(string name, bool isGroup);

        string GetNameFromSeid(SEID seid);

        SecurityMember[] GetSecurityMembers(string pattern);

        SecurityMember[] GetUsers(string pattern);

        SecurityMember[] GetGroups(string pattern);

        SecurityMember[] GetGroupMembers(string name);

        SecurityMember GetSecurityMemberFromName(string name);

        void ClearCaches();
    }
}
