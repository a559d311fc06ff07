/*
 * Implements the identity lookups for a Windows server on top of the NetAPI calls wrapped by
 * NetWorkAPI. The working mode picks the source: Name and NameID modes map to a null domain
 * controller, meaning the local machine, while AD mode uses the configured domain controller and
 * SEIDs whose Data is a SID string. GetDomainControllerFromWorkingMode and GetCleanNameFromSEID
 * turn mode and SEID into those inputs, CheckName and CheckSEIDId resolve names or SIDs, and
 * GetSEIDGroups hands off to WinUserGroupsRetriever. The enumerations read fixed-size records from
 * an unmanaged buffer and free it in a finally block. Most lookups log failures and return false,
 * null or an empty array instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Codice.CM.Common;
using Codice.CM.SEIDInfo;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.CM.Server.GroupInfo
{
    public class WinServerGroupInfo : IGroupInfo
    {
        static readonly ILog log = LogManager.GetLogger(typeof(WinServerGroupInfo));

    #region IGroupInfo Members

        /// <summary>
        /// Resolving the domain controller first also rejects an unknown mode with CmException
        /// before the switch runs.
        /// </summary>
        public bool IsKnownSeid(SEID seid, SEIDWorkingMode mode)
        {
            string domainController = GetDomainControllerFromWorkingMode(mode);

            switch (mode)
            {
                case SEIDWorkingMode.NameWorkingMode:
                    // the user of the SEID does not contain the domain portion
                    // so in this mode we will only return true if the user is
                    // actually the same name. So admin@somewhere does not match
                    // if the client is logged in as admin
                    if (seid.Data == Environment.UserName)
                        return true;

                    // all the other options do contain the domain name, but we have to
                    // check that we are able to resolve that name.
                    if (CheckName(seid.Data, domainController))
                        return true;

                    return false;
                case SEIDWorkingMode.NameIDWorkingMode:
                    // In NameID mode only the part before the colon is checked, so data of the
                    // form name:sid is matched by its name.
                    string name = GetCleanNameFromSEID(seid, mode);

                    if (name == Environment.UserName)
                        return true;

                    if (CheckName(name, domainController))
                        return true;

                    return false;
                case SEIDWorkingMode.ADWorkingMode:
                    // In AD mode the Data is a SID, so the check is whether that SID resolves
                    // against the domain controller.
                    if (CheckSEIDId(seid.Data, domainController))
                        return true;

                    return false;
                default:
                    throw new CmException("INVALID_WORKING_MODE_WINSEID", mode.ToString());
            }
        }

        public SEID[] GetSEIDGroups(SEID seid, SEIDWorkingMode mode)
        {
            // Group SEIDs are not expanded, so a group never reports parent groups here.
            if (seid.IsGroup)
                return new SEID[0];

            try
            {
                // The clean name goes through DomainUser, and its DomainController and UserName
                // are what GetUserGroups receives.
                string username = GetCleanNameFromSEID(seid, mode);
                DomainUser domainUser = new DomainUser(username);

                return GetUserGroups(
                    domainUser.DomainController, domainUser.UserName, mode);
            }
            catch (Exception)
            {
                // some users are not found at all using either NetUserGetLocalGroups or NetUserGetGroups
                // the main reported case was a user name containing a dot. I check with
                // Active Directory and it was there! Seems it is a limitation of the API. For these cases
                // we will fake an empty group
                return new SEID[0];
            }
        }

        /// <summary>
        /// Returns a list of system users and groups
        /// </summary>
        public SecurityMember[] GetSecurityMembers(
            string pattern, SEIDWorkingMode mode)
        {
            // Users are placed first and groups after them in one array sized for both.
            SecurityMember[] users = GetUsers(pattern, mode);
            SecurityMember[] groups = GetGroups(pattern, mode);

            SecurityMember[] allMembers = new SecurityMember[users.Length + groups.Length];
            users.CopyTo(allMembers, 0);
            groups.CopyTo(allMembers, users.Length);

            return allMembers;
        }

        public SecurityMember[] GetUsers(string pattern, SEIDWorkingMode mode)
        {
            int totalentries;
            int resume, read;
            IntPtr ptInfo;

            string domainController = GetDomainControllerFromWorkingMode(mode);

            // Level 0 yields USER_INFO_0 records that carry only the name. A preferred length of
            // -1 lets the API allocate a buffer for every entry, so read holds the number of
            // records in ptInfo.
            NetWorkAPI.NetUserEnum(
                domainController, 0, 0, out ptInfo, -1,
                out read, out totalentries, out resume);

            bool localUserIncluded = false;

            try
            {
                List<SecurityMember> users = new List<SecurityMember>();
                IntPtr current = ptInfo;
                // Records lie back to back in the buffer, so the pointer moves by the marshalled
                // size of one USER_INFO_0 after each read.
                for (int i = 0; i < read; i++)
                {
                    NetWorkAPI.USER_INFO_0 userInfo =
                        (NetWorkAPI.USER_INFO_0)Marshal.PtrToStructure(
                            current, typeof(NetWorkAPI.USER_INFO_0));
                    current = (IntPtr)(ConvertIntPtr.ToInt(current) + Marshal.SizeOf(
                        typeof(NetWorkAPI.USER_INFO_0)));

                    // Filtering happens after the pointer has moved, so skipped entries do not
                    // throw the walk out of step.
                    if (!NameMatchesPattern(pattern, userInfo.usri0_name))
                        continue;

                    // The flag is set only for a name that passed the pattern filter. When it
                    // stays false, the current user is appended after the loop even if its name
                    // does not match the pattern.
                    if (userInfo.usri0_name == Environment.UserName)
                        localUserIncluded = true;

                    users.Add(new SecurityMember(userInfo.usri0_name, false));
                }

                // on an empty Windows AD the local user does not appear in the list
                // and therefore it cannot assign privileges.
                // Manually add the local user to the list.
                if (!localUserIncluded)
                    users.Add(new SecurityMember(Environment.UserName, false));

                return users.ToArray();
            }
            finally
            {
                // The buffer is released in finally, so it is freed on the normal return as well
                // as when marshalling throws.
                NetWorkAPI.NetApiBufferFree(ptInfo);
            }
        }

        public SecurityMember[] GetGroups(string pattern, SEIDWorkingMode mode)
        {
            int totalentries;
            int resume, read;
            IntPtr ptInfo;

            string domainController = GetDomainControllerFromWorkingMode(mode);
            if (domainController == null)
            {
                // When no domain controller is specified (mode == NameWorkingMode or
                // NameIDWorkingMode) we need to enumerate the local groups of the machine
                NetWorkAPI.NetLocalGroupEnum(
                    domainController, 1, out ptInfo, -1,
                    out read, out totalentries, out resume);
            }
            else
            {
                // With a domain controller, the global groups of that domain are listed instead of
                // the machine's local groups. Both branches use level 1 and the same buffer
                // handling below.
                NetWorkAPI.NetGroupEnum(
                    domainController, 1, out ptInfo, -1,
                    out read, out totalentries, out resume);
            }

            try
            {
                // With no entries the method returns before the loop, and the finally block still
                // frees the buffer.
                if (read <= 0)
                    return new SecurityMember[0];

                List<SecurityMember> groups = new List<SecurityMember>();
                IntPtr current = ptInfo;
                for (int i = 0; i < read; i++)
                {
                    NetWorkAPI.GROUP_INFO_1 groupInfo =
                        (NetWorkAPI.GROUP_INFO_1)Marshal.PtrToStructure(
                            current, typeof(NetWorkAPI.GROUP_INFO_1));
                    current = (IntPtr)(ConvertIntPtr.ToInt(current) +
                        Marshal.SizeOf(typeof(NetWorkAPI.GROUP_INFO_1)));

                    if (!NameMatchesPattern(pattern, groupInfo.grpi1_name))
                        continue;

                    // Entries are marked as groups so callers of GetSecurityMembers can tell them
                    // from users.
                    groups.Add(new SecurityMember(groupInfo.grpi1_name, true));
                }

                return groups.ToArray();
            }
            finally
            {
                NetWorkAPI.NetApiBufferFree(ptInfo);
            }
        }

        /// <summary>
        /// A configured domain controller means the group is looked up as a domain group; otherwise
        /// it is looked up as a local group of this machine.
        /// </summary>
        public SecurityMember[] GetGroupMembers(string name, SEIDWorkingMode mode)
        {
            string domainController = GetDomainControllerFromWorkingMode(mode);
            if (domainController != null)
                return GetGroupUsers(domainController, name);

            return GetLocalGroupMembers(name);
        }

        /// <summary>
        /// Domain group members are read at level 0, which gives only names, so every member is
        /// reported as a user.
        /// </summary>
        static SecurityMember[] GetGroupUsers(string dc, string name)
        {
            int totalentries, resume, read;
            IntPtr ptInfo;

            int result = NetWorkAPI.NetGroupGetUsers(
                dc, name, 0, out ptInfo, -1, out read, out totalentries, out resume);

            // A non-success code is logged with the group name and ends the call with an empty
            // array.
            if (result != NetWorkAPI.NERR_Success)
            {
                log.ErrorFormat("Call to NetGroupGetUsers for group '{0}' returned code {1}",
                    name, result);
                return new SecurityMember[0];
            }

            try
            {
                if (read <= 0)
                    return new SecurityMember[0];

                List<SecurityMember> users = new List<SecurityMember>();
                IntPtr current = ptInfo;
                for (int i = 0; i < read; i++)
                {
                    NetWorkAPI.GROUP_USER_INFO_0 groupInfo =
                        (NetWorkAPI.GROUP_USER_INFO_0)Marshal.PtrToStructure(
                            current, typeof(NetWorkAPI.GROUP_USER_INFO_0));
                    current = (IntPtr)(ConvertIntPtr.ToInt(current) +
                        Marshal.SizeOf(typeof(NetWorkAPI.GROUP_USER_INFO_0)));

                    users.Add(new SecurityMember(groupInfo.grui0_name, false));
                }

                return users.ToArray();
            }
            finally
            {
                NetWorkAPI.NetApiBufferFree(ptInfo);
            }
        }

        static SecurityMember[] GetLocalGroupMembers(string name)
        {
            int totalentries, resume, read;
            IntPtr ptInfo;

            // A null server name targets the local machine. Level 1 records carry each member's
            // SID usage, which decides below whether the member is reported as a user or a group.
            int result = NetWorkAPI.NetLocalGroupGetMembers(
                null, name, 1, out ptInfo, -1, out read, out totalentries, out resume);

            if (result != NetWorkAPI.NERR_Success)
            {
                log.ErrorFormat("Call to NetLocalGroupGetMembers for group '{0}' returned code {1}",
                    name, result);
                return new SecurityMember[0];
            }

            try
            {
                if (read <= 0)
                    return new SecurityMember[0];

                List<SecurityMember> users = new List<SecurityMember>();
                IntPtr current = ptInfo;
                for (int i = 0; i < read; i++)
                {
                    NetWorkAPI.LOCALGROUP_MEMBERS_INFO_1 memberInfo =
                        (NetWorkAPI.LOCALGROUP_MEMBERS_INFO_1)Marshal.PtrToStructure(
                            current, typeof(NetWorkAPI.LOCALGROUP_MEMBERS_INFO_1));
                    current = (IntPtr)(ConvertIntPtr.ToInt(current) +
                        Marshal.SizeOf(typeof(NetWorkAPI.LOCALGROUP_MEMBERS_INFO_1)));

                    // Users and both kinds of group are kept. Members with any other SID usage,
                    // such as deleted or unknown accounts, are left out.
                    if (memberInfo.lgrmi1_sidusage == SID_NAME_USE.SidTypeUser)
                    {
                        users.Add(new SecurityMember(memberInfo.lgrmi1_name, false));
                    }
                    else if (memberInfo.lgrmi1_sidusage == SID_NAME_USE.SidTypeGroup ||
                             memberInfo.lgrmi1_sidusage == SID_NAME_USE.SidTypeWellKnownGroup)
                    {
                        users.Add(new SecurityMember(memberInfo.lgrmi1_name, true));
                    }
                }

                return users.ToArray();
            }
            finally
            {
                NetWorkAPI.NetApiBufferFree(ptInfo);
            }
        }

        /// <summary>
        /// Returns null when the name cannot be resolved or the lookup throws. A resolved name is
        /// returned as given, flagged as a group when the SID lookup says so.
        /// </summary>
        public SecurityMember GetSecurityMemberFromName(string name, SEIDWorkingMode mode)
        {
            try
            {
                // we need to special case the current user as THE NEXT CHECK will fail
                // as the GetSIDFromName() function WILL NOT WORK for a currently
                // logged in user. This is kind of an undocumented behavior of
                // NetLookupSID functions.
                if (name == Environment.UserName)
                    return new SecurityMember(name, false);

                // so, if we were requested a domain/username, we need to use
                // another way to take the SID to avoid this.

                bool isGroup = false;
                if(CheckName(name, GetDomainControllerFromWorkingMode(mode), out isGroup))
                    return new SecurityMember(name, isGroup);
                else
                    return null;
            }
            catch (Exception e)
            {
                log.Error(e.Message);
                return null;
            }
        }

        /// <summary>
        /// A null or empty pattern matches everything. Otherwise the name must contain the pattern
        /// ignoring case, so "adm" matches "Administrators".
        /// </summary>
        static bool NameMatchesPattern(string pattern, string name)
        {
            return string.IsNullOrEmpty(pattern) ||
                   name.Contains(pattern, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any failure in the retriever is logged and turned into an empty array.
        /// </summary>
        static SEID[] GetUserGroups(
            string dc, string userName, SEIDWorkingMode mode)
        {
            try
            {
                return WinUserGroupsRetriever.GetUserGroups(dc, userName, mode);
            }
            catch (Exception e)
            {
                log.Error(e.Message);
                return new SEID[0];
            }
        }

        /// <summary>
        /// The SID counts as known only when the lookup returns text different from the SID itself.
        /// A lookup that throws is logged and counts as unknown.
        /// </summary>
        static bool CheckSEIDId(string sid, string dc)
        {
            try
            {
                return NetWorkAPI.GetNameFromSID(sid, dc) != sid;
            }
            catch (Exception e)
            {
                log.Error(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Null stands for the local machine in the NetAPI calls that receive it. Only AD mode
        /// reads the domain controller from NetWorkAPI.Get().
        /// </summary>
        static string GetDomainControllerFromWorkingMode(SEIDWorkingMode mode)
        {
            switch(mode)
            {
                case SEIDWorkingMode.NameWorkingMode:
                case SEIDWorkingMode.NameIDWorkingMode:
                    return null;

                case SEIDWorkingMode.ADWorkingMode:
                    return NetWorkAPI.Get().DomainController;

                default:
                    throw new CmException("INVALID_WORKING_MODE_WINSEID", mode.ToString());
            }
        }

        static bool CheckName(string name, string dc)
        {
            bool isGroup;
            return CheckName(name, dc, out isGroup);
        }

        /// <summary>
        /// isGroup is reset to false first so it has a defined value when the lookup throws. The
        /// name counts as resolved only when a non-empty SID comes back.
        /// </summary>
        static bool CheckName(string name, string dc, out bool isGroup)
        {
            isGroup = false;

            try
            {
                return !string.IsNullOrEmpty(NetWorkAPI.GetSIDFromName(name, dc, out isGroup));
            }
            catch (Exception e)
            {
                log.Error(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Reduces a SEID to the account name the NetAPI lookups accept. An unknown mode throws
        /// CmException.
        /// </summary>
        static string GetCleanNameFromSEID(SEID seid, SEIDWorkingMode mode)
        {
            string nameToMatch = string.Empty;
            switch (mode)
            {
                case SEIDWorkingMode.NameWorkingMode:
                    //if mode is name, "name" is actually "name"
                    return seid.Data;
                case SEIDWorkingMode.NameIDWorkingMode:
                    try
                    {
                        //if mode is nameID, then "name" is actually "name:ID"
                        string[] auxSplit = seid.Data.Split(":".ToCharArray());
                        // Data "bob:S" gives "bob", and data without a colon is returned whole.
                        nameToMatch = auxSplit[0];
                    }
                    catch (Exception)
                    {
                        // The seid may not contains the SID info 
                        // because it's an old SEID
                        nameToMatch = seid.Data;
                    }
                    break;
                case SEIDWorkingMode.ADWorkingMode:
                    string domain;
                    // In AD mode Data is a SID, which is resolved to an account name against the
                    // configured domain controller. Domain CORP and name bob give "CORP\bob", and
                    // an empty domain leaves just the name.
                    string name = NetWorkAPI.GetNameFromSID(
                        seid.Data,
                        NetWorkAPI.Get().DomainController,
                        out domain);

                    if (!string.IsNullOrEmpty(domain))
                        return string.Format("{0}\\{1}", domain, name);

                    return name;
                default:
                    throw new CmException(
                        "INVALID_WORKING_MODE_WINSEID", mode.ToString());
            }
            return nameToMatch;
        }

        #endregion
    }
}
