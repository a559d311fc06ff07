/*
 * Declares the same lookups as ISEIDProvider's IsKnownSeid, GetSEIDGroups, GetSecurityMembers,
 * GetUsers, GetGroups, GetGroupMembers and GetSecurityMemberFromName. Each one here takes an extra
 * SEIDWorkingMode argument that the caller supplies.
 */
namespace Codice.CM.Server.GroupInfo
{
    /// <summary>
    /// Provides integration capabilities between SEIDs and organizations groups.
    /// </summary>
    public interface IGroupInfo
    {
        bool IsKnownSeid(Common.SEID seid, Codice.CM.Common.SEIDWorkingMode mode);
        Common.SEID[] GetSEIDGroups(Common.SEID seid, Codice.CM.Common.SEIDWorkingMode mode);
        Common.SecurityMember[] GetSecurityMembers(string pattern, Codice.CM.Common.SEIDWorkingMode mode);
        Common.SecurityMember[] GetUsers(string pattern, Codice.CM.Common.SEIDWorkingMode mode);
        Common.SecurityMember[] GetGroups(string pattern, Codice.CM.Common.SEIDWorkingMode mode);
        Common.SecurityMember[] GetGroupMembers(string name, Codice.CM.Common.SEIDWorkingMode mode);
        Common.SecurityMember GetSecurityMemberFromName(string name, Codice.CM.Common.SEIDWorkingMode mode);
    }
}
