/*
 * Computes file-system paths for organization moving under the cloud config path. Outgoing and
 * incoming each get a folder under orgs_moving, containing a queues.json file and one org_<id>
 * folder per organization that holds organization_info.json. credentials_cache.json lives in the
 * incoming folder. The class only builds path strings and never creates or checks directories.
 */
using System.IO;

namespace Codice.CM.Server.Cloud.OrganizationMoving
{
    public class OrganizationMovingStoragePath
    {
        public OrganizationMovingStoragePath()
        {
            // The base is resolved once per instance, so a later change to the cloud config path
            // is not seen by an existing instance.
            mBasePath = Path.Combine(
                ServerConf.Get().GetCloudConfigPath(),
                ORGANIZATION_MOVING_FOLDER);
        }

        public string GetOutgoingBasePath()
        {
            return Path.Combine(mBasePath, OUTGOING_FOLDER);
        }

        public string GetIncomingBasePath()
        {
            return Path.Combine(mBasePath, INCOMING_FOLDER);
        }

        public string GetOutgoingOrganizationPath(
            uint orgId)
        {
            // For example, orgId 42 gives <base>/outgoing/org_42. Because the id is a uint, it
            // never has a minus sign.
            return Path.Combine(
                GetOutgoingBasePath(), "org_" + orgId.ToString());
        }

        public string GetIncomingOrganizationPath(
            uint orgId)
        {
            return Path.Combine(
                GetIncomingBasePath(), "org_" + orgId.ToString());
        }

        public string GetOutgoingQueuesFilePath()
        {
            return Path.Combine(
                GetOutgoingBasePath(), QUEUES_FILE);
        }

        public string GetIncomingQueuesFilePath()
        {
            return Path.Combine(
                GetIncomingBasePath(), QUEUES_FILE);
        }

        public string GetOutgoingOrganizationInfoFilePath(
            uint orgId)
        {
            return Path.Combine(
                GetOutgoingOrganizationPath(orgId), ORGANIZATION_INFO_FILE);
        }

        public string GetIncomingOrganizationInfoFilePath(
            uint orgId)
        {
            return Path.Combine(
                GetIncomingOrganizationPath(orgId), ORGANIZATION_INFO_FILE);
        }

        /// <summary>
        /// There is one cache for the whole incoming side, not one per organization.
        /// </summary>
        public string GetCredentialsCacheFilePath()
        {
            return Path.Combine(
                GetIncomingBasePath(), CREDENTIALS_CACHE_FILE);
        }

        /// <summary>
        /// Changing any of these names changes where existing files on disk are looked for.
        /// </summary>
        const string ORGANIZATION_MOVING_FOLDER = "orgs_moving";
        const string OUTGOING_FOLDER = "outgoing";
        const string INCOMING_FOLDER = "incoming";
        const string QUEUES_FILE = "queues.json";
        const string ORGANIZATION_INFO_FILE = "organization_info.json";
        const string CREDENTIALS_CACHE_FILE = "credentials_cache.json";

        private readonly string mBasePath;
    }
}
