/*
 * Optional test mode, switched on by Enable. Organizations with ids 2 through 8293 are sent to one
 * shared storage container, and their object ids above int.MaxValue are shifted down into a
 * smaller blob key range. Their uploaded blobs are also appended to a log file under the server
 * path. The flag is a process-wide volatile static, so enabling it affects every caller from then
 * on. While it is off, every query returns false and nothing is logged.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Server;
using Codice.LogWrapper;

namespace DatalayerFs.Cloud
{
    internal static class FakeBlobsFor50KUsersTest
    {
        internal static void Enable()
        {
            mbIsEnabled = true;
        }

        internal static bool IsTestingOrganization(uint orgId)
        {
            if (!mbIsEnabled)
                return false;

            return IsOrganizationWithinTestingIds(orgId);
        }

        internal static bool UseTranslatedOrganizationContainerName(uint orgId, out string translatedContainerName)
        {
            // When false is returned, the out value is the empty string.
            translatedContainerName = string.Empty;

            if (!IsTestingOrganization(orgId))
                return false;

            // all the organization are replaced with the same container

            translatedContainerName = CONTAINER_NAME_FOR_50K_USERS_TEST;
            return true;
        }

        internal static bool UseTranslatedBlobKey(uint orgId, long objectId, out long translatedBlobId)
        {
            translatedBlobId = 0;

            if (!IsTestingOrganization(orgId))
                return false;

            // Ids up to int.MaxValue keep their own key. For example, 2147483657 becomes
            // 2147483657 - 2147483647 = 10.
            if (objectId <= MAXIMUM_PRODUCTION_OBJECT_ID)
                return false;

            translatedBlobId = objectId - MAXIMUM_PRODUCTION_OBJECT_ID;

            return true;
        }

        internal static void LogUploadedBlobs(
            List<UploadWriteCacheToCloud.UploadRequest> requests)
        {
            if (!mbIsEnabled)
                return;

            if (requests == null || requests.Count == 0)
                return;

            try
            {
                using (var stream = new FileStream(mLogFilePath, FileMode.Append))
                using (var writer = new StreamWriter(stream))
                {
                    foreach (var request in requests)
                    {
                        // The enabled flag was already checked above, so only the id range is
                        // tested for each request.
                        if (!IsOrganizationWithinTestingIds(request.OrgId))
                            continue;

                        // Each line has the form revId-segment@repId@orgId, for example
                        // "15-0@3@42".
                        writer.WriteLine("{0}-{1}@{2}@{3}",
                            request.RevId, request.Segment,
                            request.RepId, request.OrgId);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // A failure to write the log is only reported as a warning, so the caller never
                // sees an exception from here.
                mLog.WarnFormat("The uploaded blobs for testing cannot be saved. Error: {0}", ex.Message);
            }
        }

        private static bool IsOrganizationWithinTestingIds(uint orgId)
        {
            // Ids 0 and 1 are excluded, so the testing range is 2 to 8293 inclusive.
            if (orgId <= 1)
                return false;

            return !(orgId > MAXIMUM_FAKE_ORG_ID_FOR_50K_USERS_TEST);
        }

        const string CONTAINER_NAME_FOR_50K_USERS_TEST = "50kuserstest";
        const long MAXIMUM_PRODUCTION_OBJECT_ID = int.MaxValue;
        const uint MAXIMUM_FAKE_ORG_ID_FOR_50K_USERS_TEST = 8293;

        static string mLogFilePath = Path.Combine(ServerPath.Get(), "uploadedblobs.dat");
        static volatile bool mbIsEnabled = false;
        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
