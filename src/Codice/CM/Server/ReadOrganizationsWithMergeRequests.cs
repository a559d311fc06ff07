/*
 * Reads a comma-separated list of organization ids from a configuration file under the given base
 * path and returns the ones that parse as unsigned integers, logging each accepted or rejected
 * entry. A missing file or a read failure produces an empty set rather than an exception.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Codice.LogWrapper;

namespace Codice.CM.Server
{
    public static class ReadOrganizationsWithMergeRequests
    {
        public static HashSet<uint> Read(string basePath)
        {
            string mergeRequestsFile = Path.Combine(
                basePath,
                MERGE_REQUESTS_CONF);

            HashSet<uint> result = new HashSet<uint>();

            if (!File.Exists(mergeRequestsFile))
                return result;

            try
            {
                string content = File.ReadAllText(mergeRequestsFile);
                // Blank entries are dropped and spaces trimmed, so "12, 7,,abc" yields "12", "7"
                // and "abc".
                string[] ids = content.Split(
                    new char[] { ',' },
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                foreach (string id in ids)
                {
                    UInt32 orgId;
                    // Negative numbers, values above UInt32.MaxValue and text fail here, so they
                    // are only warned about; repeated ids collapse into one set entry.
                    if (UInt32.TryParse(id, out orgId))
                    {
                        mLog.InfoFormat(
                            "orgid:'{0}' will use merge requests",
                            orgId);
                        result.Add(orgId);
                    }
                    else
                    {
                        mLog.WarnFormat(
                            "orgid:'{0}' will not use merge requests because it is not a valid org id",
                            id);
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error reading '{0}'. Error:{1}", mergeRequestsFile, ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);

                // Errors are logged, not thrown; any ids added before the failure stay in the
                // returned set.
                return result;
            }
        }

        const string MERGE_REQUESTS_CONF = "orgswithmergerequests.conf";

        static readonly ILog mLog = LogManager.GetLogger("MergeRequestEnabledForOrganization");
    }
}
