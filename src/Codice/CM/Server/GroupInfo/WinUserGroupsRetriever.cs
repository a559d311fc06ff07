/*
 * Fetches the groups a Windows user belongs to, as SEIDs, from one of two sources. GetUserGroups
 * asks UseAuthzAPI whether the Authz path applies, which needs AD mode, a domain controller and a
 * recent enough OS. Otherwise it falls back to the NetAPI calls, which read group names from an
 * unmanaged buffer and turn each into the working mode's SEID form through GetSEID and
 * GetIDFromName. NetAPI error codes surface as exceptions built by ThrowError, which
 * WinServerGroupInfo.GetUserGroups catches and logs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;

using Codice.CM.Common;
using Codice.CM.SEIDInfo;
using Codice.LogWrapper;
using Codice.Utils;

using OSVersionInfo = Codice.Utils.OSVersion;

namespace Codice.CM.Server.GroupInfo
{
    internal class WinUserGroupsRetriever
    {
        public static SEID[] GetUserGroups(
            string dc,
            string userName,
            SEIDWorkingMode mode)
        {
            // Logs which source is used before delegating, so the log shows the path taken for
            // each lookup.
            if (UseAuthzAPI(dc, mode))
            {
                mLog.Info("User groups will be retrieved using the Authz API");
                return GetAuthzGroups(dc, userName);
            }
            else
            {
                mLog.Info("User groups will be retrieved using the Network API");
                return GetNetworkAPIGroups(dc, userName, mode);
            }
        }

        /// <summary>
        /// Every check must pass. For example, AD mode with a domain controller on Windows Server
        /// 2003 or later uses Authz, while any Name or NameID lookup uses the Network API.
        /// </summary>
        static bool UseAuthzAPI(string dc, SEIDWorkingMode mode)
        {
            // if the SEID mode is 'Name' or 'NameID' we use NetLookupSID, so we can
            // ignore the domain controller (dc may be configured or not)
            if (dc == null)
                return false;
            // 'Name' and 'NameID' are meant for Workgroup mode, so we cannot lookup the
            // domain (even if the user includes it), we must use the user domain
            if (mode != SEIDWorkingMode.ADWorkingMode)
                return false;
            // the Authz API is only used from Windows XP on
            if ((OSVersionInfo)OperatingSystemVersion.Current < OSVersionInfo.WinXP)
                return false;
            // the Authz API is only used from Windows Server 2003 on
            if ((OSVersionInfo)OperatingSystemVersion.Current < OSVersionInfo.Win2003)
                return false;
            return true;
        }

        /// <summary>
        /// The Authz path already yields SID strings, which is the AD-mode SEID form, so each one
        /// becomes a group SEID without a further lookup.
        /// </summary>
        static SEID[] GetAuthzGroups(string dc, string userName)
        {
            List<string> sidGroups = AuthzAPI.GetSidGroups(dc, userName);

            List<SEID> list = new List<SEID>(sidGroups.Count);
            foreach (string groupSid in sidGroups)
                list.Add(new SEID(groupSid, true));

            return list.ToArray();
        }

        static SEID[] GetNetworkAPIGroups(string dc, string userName, SEIDWorkingMode mode)
        {
            int entriesRead, totalEntries;
            IntPtr pBuffer = IntPtr.Zero;

            int dwError = -1;

            // Without a domain controller, local groups are read with LG_INCLUDE_INDIRECT, so
            // groups the user belongs to through another group are included. With one, the user's
            // global groups on that server are read.
            if (dc == null)
            {
                dwError = NetWorkAPI.NetUserGetLocalGroups(
                    dc, userName, 0, NetWorkAPI.LG_INCLUDE_INDIRECT,
                    out pBuffer, NetWorkAPI.MAX_PREFERRED_LENGTH,out entriesRead, out totalEntries);
            }
            else
            {
                dwError = NetWorkAPI.NetUserGetGroups(
                    dc, userName, 0, out pBuffer, NetWorkAPI.MAX_PREFERRED_LENGTH,
                    out entriesRead, out totalEntries);
            }

            // A non-zero code is turned into an exception before the try block is entered.
            if (dwError != 0)
                ThrowError(dwError);

            try
            {
                List<SEID> groups = new List<SEID>();
                if (entriesRead <= 0)
                    return groups.ToArray();

                NetWorkAPI.LOCALGROUP_USERS_INFO_0[] aLocalGroups
                    = new NetWorkAPI.LOCALGROUP_USERS_INFO_0[entriesRead];

                IntPtr pTmpBuf = pBuffer;
                for (int i = 0; i < entriesRead; i++ )
                {
                    aLocalGroups[i] = (NetWorkAPI.LOCALGROUP_USERS_INFO_0)Marshal.PtrToStructure(
                        pTmpBuf, typeof(NetWorkAPI.LOCALGROUP_USERS_INFO_0));

                    // Each group name is converted to the mode's SEID form, which may need a SID
                    // lookup per group.
                    groups.Add(GetSEID(dc, aLocalGroups[i].groupname, mode, true));

                    // The pointer moves by one record size only when another record follows.
                    if (i + 1 < entriesRead)
                        pTmpBuf = (IntPtr)((ConvertIntPtr.ToInt(pTmpBuf) +
                                   Marshal.SizeOf(typeof(NetWorkAPI.LOCALGROUP_USERS_INFO_0))));
                }

                return groups.ToArray();
            }
            finally
            {
                // pBuffer is freed only when the API has set it.
                if (pBuffer != IntPtr.Zero)
                    NetWorkAPI.NetApiBufferFree(pBuffer);
            }
        }

        /// <summary>
        /// Wraps the code in a Win32Exception so the message carries the system text for that
        /// error, as in "NetAPI32 error 5: " followed by that text.
        /// </summary>
        static void ThrowError(int error)
        {
            Win32Exception win32ex = new Win32Exception(error);
            throw new System.Exception(
                "NetAPI32 error " + error.ToString() + ": " + win32ex.Message, win32ex);
        }

        static SEID GetSEID(
            string dc, string name, SEIDWorkingMode workingMode, bool isGroup)
        {
            // Returns null when the group name has no SID in a mode that needs one.
            string id = GetIDFromName(dc, name, workingMode);
            if (id == null)
                return null;

            return new SEID(id, isGroup);
        }

        /// <summary>
        /// Name mode keeps the name, NameID mode appends the local SID as "name:sid", and AD mode
        /// uses the SID from the domain controller alone. A group "Admins" with SID S gives
        /// "Admins", "Admins:S" or "S".
        /// </summary>
        static string GetIDFromName(string dc, string name, SEIDWorkingMode mode)
        {
            string nameToMatch = string.Empty;
            switch (mode)
            {
                case SEIDWorkingMode.NameWorkingMode:
                    nameToMatch = name;
                    break;
                case SEIDWorkingMode.NameIDWorkingMode:
                    // A null domain controller resolves the name on the local machine.
                    string sid = NetWorkAPI.GetSIDFromName(name, null);
                    if ((sid == null) || (sid == string.Empty))
                        return null;

                    nameToMatch = name + ":" + sid;
                    break;
                case SEIDWorkingMode.ADWorkingMode:
                    string domainSid = NetWorkAPI.GetSIDFromName(name, dc);
                    if ((domainSid == null) || (domainSid == string.Empty))
                        return null;

                    nameToMatch = domainSid;
                    break;
                default:
                    throw new CmException(
                        "INVALID_WORKING_MODE_WINSEID", mode.ToString());
            }
            return nameToMatch;
        }

        static readonly ILog mLog = LogManager.GetLogger(
            typeof(WinUserGroupsRetriever));
    }
}
