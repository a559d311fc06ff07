/*
 * Declares P/Invoke signatures and marshaling structs for netapi32, advapi32 and kernel32. Helpers
 * built on them find a domain controller and convert between account names and SIDs. A
 * process-wide instance, created on the first Get, keeps the machine's domain controller. The name
 * and SID lookups use the Win32 two-call pattern: a first call with no buffers reports the sizes,
 * and a second call fills buffers of those sizes. Memory the system allocates is released in
 * finally blocks, with NetApiBufferFree for the netapi32 buffer and LocalFree for the advapi32
 * ones.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

using Codice.LogWrapper;

namespace Codice.CM.SEIDInfo
{
    /// <summary>
    /// The Windows network management (netapi32) and account lookup (advapi32) calls that read
    /// users, groups and SIDs from the local machine or from a domain controller. A null server
    /// or domain controller means the local machine. Windows only.
    /// </summary>
    public class NetWorkAPI
    {
        /// <summary>
        /// NERR_Success (0) is the success code of the Net* calls and DsGetDcName.
        /// </summary>
        public const int NERR_Success = 0;
        /// <summary>
        /// Passed as prefmaxlen, -1 asks the API to allocate a buffer large enough for every entry
        /// at once.
        /// </summary>
        public const int MAX_PREFERRED_LENGTH = -1;
        /// <summary>
        /// Flag for NetUserGetLocalGroups that also returns local groups the user belongs to
        /// through a global group.
        /// </summary>
        public const int LG_INCLUDE_INDIRECT = 1;

        /// <summary>
        /// These structs must match the native level 0 and level 1 records field by field and in
        /// order; CharSet.Unicode marshals their string fields from UTF-16 pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct USER_INFO_0
        {
            public string usri0_name;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct GROUP_INFO_1
        {
            public string grpi1_name;
            public string grpi1_comment;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct GROUP_USER_INFO_0
        {
            public string grui0_name;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct LOCALGROUP_MEMBERS_INFO_1
        {
            /// <summary>
            /// Points into the API buffer, and is valid only until that buffer is freed with
            /// NetApiBufferFree.
            /// </summary>
            public IntPtr lgrmi1_sid;
            public SID_NAME_USE lgrmi1_sidusage;
            public string lgrmi1_name;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct LOCALGROUP_USERS_INFO_0
        {
            public string groupname;
        }

        /// <summary>
        /// The enumeration and query calls allocate the result buffer themselves and return it in
        /// bufptr, with entriesread structs in it; the caller must free it with NetApiBufferFree.
        /// </summary>
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int NetUserEnum(string servername, int level, int filter,
            out IntPtr bufptr, int prefmaxlen, out int entriesread, out int totalentries,
            out int resume_handle);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int NetGroupEnum(string servername, int level,
            out IntPtr bufptr, int prefmaxlen, out int entriesread, out int totalentries,
            out int resume_handle);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int NetLocalGroupEnum(string servername, int level,
            out IntPtr bufptr, int prefmaxlen, out int entriesread, out int totalentries,
            out int resume_handle);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int NetGroupGetUsers(string servername, string groupname, int level,
            out IntPtr bufptr, int prefmaxlen, out int entriesread, out int totalentries,
            out int resume_handle);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int NetLocalGroupGetMembers(string servername, string localgroupname,
            int level, out IntPtr bufptr, int prefmaxlen, out int entriesread,
            out int totalentries, out int resume_handle);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int NetUserGetGroups(string servername, string username, int level,
            out IntPtr bufptr, int prefmaxlen, out int entriesread, out int totalentries);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int NetUserGetLocalGroups(string servername, string username,
            int level, int flags, out IntPtr bufptr, int prefmaxlen, out int entriesread,
            out int totalentries);

        [DllImport("netapi32.dll")]
        public static extern int NetApiBufferFree(IntPtr buffer);

        /// <summary>
        /// The domain controller of the domain this machine belongs to, read once; null when the
        /// machine is in no domain.
        /// </summary>
        public string DomainController { get { return mDomainController; } }

        public static NetWorkAPI Get()
        {
            lock (mLock)
            {
                // The lock makes concurrent first callers create a single instance. The domain
                // controller is looked up only then, so later domain changes are not seen.
                if (mInstance == null)
                    mInstance = new NetWorkAPI(GetDomainController(null));

                return mInstance;
            }
        }

        /// <summary>
        /// The name of a domain controller of domain ("\\DC01"), or null when none is found.
        /// A null domain means the machine's own domain.
        /// </summary>
        public static string GetDomainController(string domain)
        {
            IntPtr info;
            // A null computer name runs the lookup on the local machine; flags 0 ask for no
            // special options.
            int result = DsGetDcName(null, domain, IntPtr.Zero, null, 0, out info);

            // On failure info holds no buffer, so the method returns before the finally that would
            // free it.
            if (result != NERR_Success)
            {
                mLog.DebugFormat("No domain controller found for '{0}': error {1}", domain, result);
                return null;
            }

            try
            {
                // PtrToStructure copies the strings into managed strings, so they stay valid after
                // the finally frees the buffer.
                DOMAIN_CONTROLLER_INFO dcInfo = (DOMAIN_CONTROLLER_INFO)Marshal.PtrToStructure(
                    info, typeof(DOMAIN_CONTROLLER_INFO));
                return dcInfo.DomainControllerName;
            }
            finally
            {
                NetApiBufferFree(info);
            }
        }

        public static string GetSIDFromName(string name, string dc)
        {
            bool isGroup;
            return GetSIDFromName(name, dc, out isGroup);
        }

        /// <summary>
        /// The SID of the account name as text ("S-1-5-21-..."), looked up on dc; null when the
        /// account is not found.
        /// </summary>
        public static string GetSIDFromName(string name, string dc, out bool isGroup)
        {
            isGroup = false;

            int sidLength = 0;
            int domainLength = 0;
            SID_NAME_USE use;
            // This first call passes no buffers and is expected to fail, filling in sidLength and
            // domainLength with the sizes needed. A sidLength that stays 0 means the lookup failed
            // for another reason, such as an unknown name.
            LookupAccountName(dc, name, null, ref sidLength, null, ref domainLength, out use);

            if (sidLength == 0)
                return null;

            byte[] sid = new byte[sidLength];
            // domainLength is a character count, as the first call returned it.
            StringBuilder domain = new StringBuilder(domainLength);
            if (!LookupAccountName(dc, name, sid, ref sidLength, domain, ref domainLength, out use))
                return null;

            // An alias is a local group. Any other kind counts as not a group, including
            // SidTypeUser and values outside the enum.
            isGroup = use == SID_NAME_USE.SidTypeGroup ||
                use == SID_NAME_USE.SidTypeAlias ||
                use == SID_NAME_USE.SidTypeWellKnownGroup;

            IntPtr sidString;
            // The string this returns is allocated by the system and must be released with
            // LocalFree, as the finally does.
            if (!ConvertSidToStringSid(sid, out sidString))
                return null;

            try
            {
                return Marshal.PtrToStringUni(sidString);
            }
            finally
            {
                LocalFree(sidString);
            }
        }

        public static string GetNameFromSID(string sid, string dc)
        {
            string domain;
            return GetNameFromSID(sid, dc, out domain);
        }

        /// <summary>
        /// The account name of the SID, looked up on dc, with its domain apart. An unknown or
        /// invalid SID gives the SID itself and a null domain.
        /// </summary>
        public static string GetNameFromSID(string sid, string dc, out string domain)
        {
            domain = null;

            IntPtr binarySid;
            // The binary SID is allocated by the system only on success, so the early return here
            // has nothing to free.
            if (!ConvertStringSidToSid(sid, out binarySid))
                return sid;

            try
            {
                int nameLength = 0;
                int domainLength = 0;
                SID_NAME_USE use;
                // Same two-call pattern, with lengths in characters. A nameLength still 0 after
                // this call means the SID could not be resolved.
                LookupAccountSid(dc, binarySid, null, ref nameLength, null, ref domainLength, out use);

                if (nameLength == 0)
                    return sid;

                StringBuilder name = new StringBuilder(nameLength);
                StringBuilder domainName = new StringBuilder(domainLength);
                if (!LookupAccountSid(dc, binarySid, name, ref nameLength,
                        domainName, ref domainLength, out use))
                    return sid;

                domain = domainName.ToString();
                return name.ToString();
            }
            finally
            {
                LocalFree(binarySid);
            }
        }

        /// <summary>
        /// Private: an instance comes only from Get, which supplies the domain controller.
        /// </summary>
        NetWorkAPI(string domainController)
        {
            mDomainController = domainController;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct DOMAIN_CONTROLLER_INFO
        {
            public string DomainControllerName;
            public string DomainControllerAddress;
            public int DomainControllerAddressType;
            public Guid DomainGuid;
            public string DomainName;
            public string DnsForestName;
            public int Flags;
            public string DcSiteName;
            public string ClientSiteName;
        }

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        static extern int DsGetDcName(string computerName, string domainName, IntPtr domainGuid,
            string siteName, int flags, out IntPtr domainControllerInfo);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool LookupAccountName(string lpSystemName, string lpAccountName,
            byte[] sid, ref int cbSid, StringBuilder referencedDomainName,
            ref int cchReferencedDomainName, out SID_NAME_USE peUse);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool LookupAccountSid(string lpSystemName, IntPtr sid,
            StringBuilder name, ref int cchName, StringBuilder referencedDomainName,
            ref int cchReferencedDomainName, out SID_NAME_USE peUse);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool ConvertSidToStringSid(byte[] sid, out IntPtr stringSid);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool ConvertStringSidToSid(string stringSid, out IntPtr sid);

        [DllImport("kernel32.dll")]
        static extern IntPtr LocalFree(IntPtr hMem);

        readonly string mDomainController;

        /// <summary>
        /// Guarded by mLock; null until the first Get.
        /// </summary>
        static NetWorkAPI mInstance;
        static readonly object mLock = new object();
        static readonly ILog mLog = LogManager.GetLogger("NetWorkAPI");
    }
}
