/*
 * Stores one license per organization in the repositories database as Base64 text and reads it
 * back as LicenseData. Retrieve decodes the stored string and parses it; Store encodes raw bytes
 * and saves them. Both methods catch every exception, log the message at error level and the stack
 * trace at debug level, and carry on. A failed Retrieve therefore shows up only as null, and a
 * failed Store only as a log entry.
 */
using System;
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.License;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace SecurityManager.License
{
    public static class DatabaseLicenseOperations
    {
        public static LicenseData Retrieve(uint orgId)
        {
            try
            {
                String licenseContent =
                    DatabaseInfoFactory.Get().GetLicenseFromRepositories(orgId);

                // The second argument is true unless the server is configured as FIPS compliant. A
                // null or malformed stored string makes FromBase64String throw, which ends in the
                // catch below and yields null.
                return LicenseReader.ReadLicenseData(
                    Convert.FromBase64String(licenseContent),
                    !ServerConf.Get().IsFIPSCompliant());
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Unable to retrieve license from database: {0}",
                    e.Message);
                mLog.DebugFormat("Stack trace:{0}{1}",
                    Environment.NewLine, e.StackTrace);
                return null;
            }
        }

        internal static void Store(uint orgId, byte[] licenseData)
        {
            try
            {
                DatabaseInfoFactory.Get().SaveLicenseToRepositories(orgId,
                    Convert.ToBase64String(licenseData));
                mLog.InfoFormat("The license was correctly stored in the database.");
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Unable to update license in database: {0}",
                    e.Message);
                mLog.DebugFormat("Stack trace:{0}{1}",
                    Environment.NewLine, e.StackTrace);
            }
        }

        static readonly ILog mLog =
            LogManager.GetLogger("LicenseManager");
    }
}
