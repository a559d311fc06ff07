/*
 * Declares LDAP lookups of users, groups and members by SEID, name or pattern. Unlike
 * ISEIDProvider, IsKnownSeid here also returns the matching SecurityMember through an out
 * parameter.
 */
namespace Codice.CM.Server.LdapProvider
{
    public interface ILdapQuery
    {
        bool IsKnownSeid(Common.SEID seid, out Common.SecurityMember securityMember);

        Common.SEID GetSeidFromName(string name, bool isGroup);

        string GetNameFromSeid(Common.SEID seid);

        Common.SecurityMember[] GetUsers(string pattern);

        Common.SecurityMember[] GetGroups(string pattern);

        Common.SecurityMember[] GetSecurityMembers(string pattern);

        Common.SecurityMember GetSecurityMemberFromName(string name);

        Common.SecurityMember[] GetGroupMembers(string groupName);

        Common.SEID[] GetSeidGroups(Common.SEID seid);
    }
}
