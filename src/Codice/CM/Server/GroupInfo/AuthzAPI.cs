/*
 * Reads every group SID of a Windows user through Authz. The user's name is resolved to a text SID
 * on the given domain controller, and that SID is converted to binary form. A no-audit resource
 * manager is opened, and a client context is built from the SID. The TOKEN_GROUPS block is then
 * read out of that context and each entry is turned back into text. Native handles and buffers are
 * released in a finally block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

using Codice.CM.SEIDInfo;

namespace Codice.CM.Server.GroupInfo
{
    /// <summary>
    /// The Windows Authz (authz.dll) calls that read every group SID of a user, nested and
    /// universal groups included, from an Authz client context built from the user's SID.
    /// Windows only.
    /// </summary>
    internal static class AuthzAPI
    {
        /// <summary>
        /// The user's SID is looked up on dc; the result holds the group SIDs as text
        /// ("S-1-5-21-..."). Throws when the user is unknown or an Authz call fails.
        /// </summary>
        internal static List<string> GetSidGroups(string dc, string userName)
        {
            // A null or empty SID stops the lookup here, before any native resource is allocated,
            // so the finally block has nothing to free in that case.
            string userSid = NetWorkAPI.GetSIDFromName(userName, dc);
            if (string.IsNullOrEmpty(userSid))
                throw new Exception(string.Format(
                    "The SID of the user '{0}' cannot be found", userName));

            // All four handles start at zero so the finally block can tell which of them were
            // really obtained when a step in the middle throws.
            IntPtr binarySid = IntPtr.Zero;
            IntPtr resourceManager = IntPtr.Zero;
            IntPtr clientContext = IntPtr.Zero;
            IntPtr buffer = IntPtr.Zero;

            try
            {
                if (!ConvertStringSidToSid(userSid, out binarySid))
                    ThrowLastError("ConvertStringSidToSid");

                // No access-check callbacks and no name are passed, and the no-audit flag is set,
                // because the resource manager only exists to build a context and read its groups.
                if (!AuthzInitializeResourceManager(AUTHZ_RM_FLAG_NO_AUDIT,
                        IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, null, out resourceManager))
                    ThrowLastError("AuthzInitializeResourceManager");

                // The zero LUID and null expiration give a context with no identifier and no
                // expiry, and the context's groups are expanded by Authz from the user's SID.
                if (!AuthzInitializeContextFromSid(0, binarySid, resourceManager,
                        IntPtr.Zero, new LUID(), IntPtr.Zero, out clientContext))
                    ThrowLastError("AuthzInitializeContextFromSid");

                // The first call passes a zero-size null buffer only to learn the size it needs;
                // its return value is ignored on purpose, since this call is expected to report a
                // too-small buffer.
                uint sizeRequired;
                AuthzGetInformationFromContext(clientContext,
                    AuthzContextInfoGroupsSids, 0, out sizeRequired, IntPtr.Zero);

                // The buffer is sized exactly to what the first call reported, so the second call
                // can fill it in one go.
                buffer = Marshal.AllocHGlobal((int)sizeRequired);

                if (!AuthzGetInformationFromContext(clientContext,
                        AuthzContextInfoGroupsSids, sizeRequired, out sizeRequired, buffer))
                    ThrowLastError("AuthzGetInformationFromContext");

                return ReadTokenGroups(buffer);
            }
            finally
            {
                // Frees in reverse order of creation: the buffer first, then the context before
                // the resource manager it was built from, and the binary SID last, which came from
                // LocalAlloc through ConvertStringSidToSid.
                if (buffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(buffer);
                if (clientContext != IntPtr.Zero)
                    AuthzFreeContext(clientContext);
                if (resourceManager != IntPtr.Zero)
                    AuthzFreeResourceManager(resourceManager);
                if (binarySid != IntPtr.Zero)
                    LocalFree(binarySid);
            }
        }

        /// <summary>
        /// TOKEN_GROUPS: a DWORD count, then SID_AND_ATTRIBUTES entries aligned to a pointer.
        /// </summary>
        static List<string> ReadTokenGroups(IntPtr tokenGroups)
        {
            // The group count is a DWORD at offset 0, so it is read as 32 bits even on a 64-bit
            // process.
            int count = Marshal.ReadInt32(tokenGroups);
            // Marshal.SizeOf includes padding: on 64-bit the struct is 8 + 4 + 4 padding = 16
            // bytes, and on 32-bit it is 4 + 4 = 8 bytes.
            int entrySize = Marshal.SizeOf(typeof(SID_AND_ATTRIBUTES));

            List<string> result = new List<string>(count);
            // The array starts one pointer size in, not 4 bytes in, because the count is padded to
            // pointer alignment: offset 8 on 64-bit and 4 on 32-bit.
            IntPtr entry = IntPtr.Add(tokenGroups, IntPtr.Size);

            for (int i = 0; i < count; i++)
            {
                SID_AND_ATTRIBUTES group = (SID_AND_ATTRIBUTES)Marshal.PtrToStructure(
                    entry, typeof(SID_AND_ATTRIBUTES));

                IntPtr sidString;
                // An entry whose SID cannot be converted is skipped, not thrown, so the result may
                // hold fewer SIDs than count.
                if (ConvertSidToStringSid(group.Sid, out sidString))
                {
                    try
                    {
                        // The string is copied into managed memory before LocalFree releases the
                        // native copy.
                        result.Add(Marshal.PtrToStringUni(sidString));
                    }
                    finally
                    {
                        LocalFree(sidString);
                    }
                }

                entry = IntPtr.Add(entry, entrySize);
            }

            return result;
        }

        static void ThrowLastError(string function)
        {
            // This reads the code saved by SetLastError = true on the import, so it must run right
            // after the failing call, before any other P/Invoke can overwrite it.
            int error = Marshal.GetLastWin32Error();
            Win32Exception win32ex = new Win32Exception(error);
            throw new Exception(
                function + " error " + error.ToString() + ": " + win32ex.Message, win32ex);
        }

        /// <summary>
        /// Passed by value as the zero identifier to AuthzInitializeContextFromSid.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct LUID
        {
            public uint LowPart;
            public int HighPart;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct SID_AND_ATTRIBUTES
        {
            public IntPtr Sid;
            public uint Attributes;
        }

        /// <summary>
        /// The names follow the Windows SDK: the no-audit resource manager flag and the information
        /// class that asks for the context's group SIDs.
        /// </summary>
        const uint AUTHZ_RM_FLAG_NO_AUDIT = 0x1;
        const int AuthzContextInfoGroupsSids = 2;

        /// <summary>
        /// SetLastError = true on each import lets ThrowLastError report the code of the Authz or
        /// SID call that failed.
        /// </summary>
        [DllImport("authz.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool AuthzInitializeResourceManager(uint flags,
            IntPtr pfnAccessCheck, IntPtr pfnComputeDynamicGroups, IntPtr pfnFreeDynamicGroups,
            string resourceManagerName, out IntPtr resourceManager);

        [DllImport("authz.dll", SetLastError = true)]
        static extern bool AuthzInitializeContextFromSid(uint flags, IntPtr userSid,
            IntPtr resourceManager, IntPtr expirationTime, LUID identifier,
            IntPtr dynamicGroupArgs, out IntPtr clientContext);

        [DllImport("authz.dll", SetLastError = true)]
        static extern bool AuthzGetInformationFromContext(IntPtr clientContext,
            int infoClass, uint bufferSize, out uint sizeRequired, IntPtr buffer);

        [DllImport("authz.dll", SetLastError = true)]
        static extern bool AuthzFreeContext(IntPtr clientContext);

        [DllImport("authz.dll", SetLastError = true)]
        static extern bool AuthzFreeResourceManager(IntPtr resourceManager);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool ConvertStringSidToSid(string stringSid, out IntPtr sid);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool ConvertSidToStringSid(IntPtr sid, out IntPtr stringSid);

        /// <summary>
        /// It frees the strings and SIDs that advapi32 allocated, and its return value is ignored.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern IntPtr LocalFree(IntPtr hMem);
    }
}
