/*
 * Reads the ids of organizations that are to keep legacy locks from orgswithlegacylocks.conf under
 * the given base path. The file is a comma-separated list. For example, the content "3, x,,12"
 * yields {3, 12}: entries are trimmed, empty ones are dropped and non-numeric ones are skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.LogWrapper;

namespace Codice.CM.Server
{
    public static class ReadOrganizationsWithLegacyLocks
    {
        public static HashSet<uint> Read(string basePath)
        {
            string orgIdsPath = Path.Combine(basePath, CONFIG);

            HashSet<uint> orgIdsWithLegacyLocks = new HashSet<uint>();

            if (!File.Exists(orgIdsPath))
                return orgIdsWithLegacyLocks;

            try
            {
                string content = File.ReadAllText(orgIdsPath);

                string[] orgIds = content.Split(
                    SEPARATOR,
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                foreach (string orgId in orgIds)
                {
                    if (!uint.TryParse(orgId, out uint orgIdAsUint))
                        continue;

                    mLog.InfoFormat("orgid:{0} will use legacy locks", orgIdAsUint);
                    orgIdsWithLegacyLocks.Add(orgIdAsUint);
                }

                return orgIdsWithLegacyLocks;
            }
            catch (Exception ex)
            {
                // Read errors are logged and never thrown; the caller gets whatever ids were
                // collected, usually an empty set.
                mLog.ErrorFormat(
                    "Error reading '{0}'. Error:{1}", orgIdsPath, ex.Message);
                mLog.DebugFormat(
                    "Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);

                return orgIdsWithLegacyLocks;
            }
        }

        private const string CONFIG = "orgswithlegacylocks.conf";
        internal const char SEPARATOR = ',';
        private static readonly ILog mLog = LogManager.GetLogger("SmartLocksEnabledForOrganization");
    }
}
