/*
 * Reads and writes each organization's allowlist config file under a base directory, holding an
 * ILockPerOrganization lock keyed by organization id around every file access. Get parses the file
 * into rules, while ReadContent and WriteContent move the raw text for an organization name.
 * GetOrganizationConfigFile maps organization id 0 to a file directly in the base directory and
 * any other id to a per-organization path.
 */
using System.Collections.Generic;
using System.IO;
using Codice.CM.Server.Cloud;

namespace Codice.CM.Server.AllowList
{
    public class StoreNetworkAllowList
    {
        public StoreNetworkAllowList(string baseDirectory, IGetOrganizationId getOrganizationId, ILockPerOrganization storeLock)
        {
            mBaseDirectory = baseDirectory;
            mGetOrganizationId = getOrganizationId;
            mLockPerOrganization = storeLock;
        }

        internal List<AllowListEntry> Get(uint orgId)
        {
            string configFile = GetOrganizationConfigFile(orgId);

            // Acquire runs before the try, and Release runs in finally, so the lock is released
            // even when parsing throws.
            mLockPerOrganization.Acquire(orgId);

            try
            {
                return ParseAllowList.FromFile(configFile);
            }
            finally
            {
                mLockPerOrganization.Release(orgId);
            }
        }

        internal string ReadContent(string organization)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(mGetOrganizationId, organization);
            string configFile = GetOrganizationConfigFile(orgId);

            mLockPerOrganization.Acquire(orgId);

            try
            {
                // A missing file reads as empty text, which parses to an empty allowlist.
                if (!File.Exists(configFile))
                {
                    return string.Empty;
                }

                using (Stream input = new FileStream(configFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    using (StreamReader reader = new StreamReader(input))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            finally
            {
                mLockPerOrganization.Release(orgId);
            }
        }

        internal void WriteContent(string organization, string allowList)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(mGetOrganizationId, organization);
            string configFile = GetOrganizationConfigFile(orgId);

            mLockPerOrganization.Acquire(orgId);

            try
            {
                // FileMode.Create creates the file or truncates an existing one, so the given text
                // replaces the whole allowlist. NetworkAllowList's cached rules change only when
                // its reload check next runs.
                using (Stream output = new FileStream(configFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                {
                    using (StreamWriter writer = new StreamWriter(output))
                    {
                        writer.Write(allowList);
                    }
                }
            }
            finally
            {
                mLockPerOrganization.Release(orgId);
            }
        }

        internal string GetOrganizationConfigFile(uint orgId)
        {
            // Organization id 0 uses the file directly in the base directory.
            if (orgId == 0)
                return Path.Combine(mBaseDirectory, NETWORKALLOWLIST_CONFIG_FILE);

            return CloudConfigFolder.GetOrganizationFilePathFromBasePath(
                       mBaseDirectory, orgId, NETWORKALLOWLIST_CONFIG_FILE);
        }

        private const string NETWORKALLOWLIST_CONFIG_FILE = "networkallowlist.conf";

        readonly IGetOrganizationId mGetOrganizationId;
        readonly string mBaseDirectory;
        readonly ILockPerOrganization mLockPerOrganization;
    }
}
