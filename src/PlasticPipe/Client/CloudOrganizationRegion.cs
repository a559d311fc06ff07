/*
 * Plain data holders for an organization's cloud region: servers, version, encryption flag and an
 * optional error code and message, plus a record with organization id, slug and region.
 */
using System;

namespace PlasticPipe.Client
{
    public class CloudOrganizationRegion
    {
        public string Organization;
        public string Server;
        public string WebServer;
        public int Version;
        public bool IsEncrypted;
        public ErrorFields Error;

        public class ErrorFields
        {
            public string ErrorCode;
            public string Message;
        }
    }

    public class UnityOrganizationRegion
    {
        public string GenesisOrganizationId;
        public string Slug;
        public RegionInfo Region;

        public class RegionInfo
        {
        }
    }
}
