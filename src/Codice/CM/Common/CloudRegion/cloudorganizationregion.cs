/*
 * Plain data holder that pairs an organization with its server, web server, version number and an
 * encryption flag.
 */
namespace Codice.CM.Common.CloudRegion
{
    public class CloudOrganizationRegion
    {
        public string Organization;
        public string Server;
        public string WebServer;
        public int Version;
        public bool IsEncrypted;
    }
}
