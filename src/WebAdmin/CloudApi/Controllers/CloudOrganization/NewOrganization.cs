/*
 * Maps INewOrganization calls onto static organization helpers in Codice.CM.Server. Arguments pass
 * through unchanged, except that a null Unity organization id becomes an empty string. Exists
 * reports false instead of failing when no organization checker is configured.
 */
using Codice.CM.Server;
using Codice.CM.Server.CloudProvider;

namespace WebAdmin.CloudApi.Controllers.CloudOrganization
{
    public class NewOrganization : INewOrganization
    {
        void INewOrganization.CreateNew(
            uint id,
            string organizationName,
            string owner,
            string unityOrgId,
            Codice.CM.Server.Organizations.Type type,
            OrganizationInfo organizationInfo)
        {
            Codice.CM.Server.CreateOrganization.WithId(id, organizationName, owner, unityOrgId ?? string.Empty, type, organizationInfo);
        }

        void INewOrganization.RegisterExisting(
            uint id,
            string organizationName,
            string unityOrgId,
            Codice.CM.Server.Organizations.Type type)
        {
            Codice.CM.Server.RegisterOrganization.WithId(id, organizationName, unityOrgId ?? string.Empty, type);
        }

        bool INewOrganization.Exists(string organizationName)
        {
            // GetIfConfigured may return null; the check below then makes Exists return false
            // without any name lookup.
            IOrganizationExists organizationChecker = Organizations.GetIfConfigured();

            return organizationChecker != null
                && organizationChecker.ExistsWithName(organizationName);
        }

        void INewOrganization.AddFromDisk(
            uint id,
            string organizationName,
            string metadataSourcePath,
            string configSourcePath,
            string unityOrgId,
            Codice.CM.Server.Organizations.Type type)
        {
            // Metadata is added before configuration for the same id; if AddMetadata throws,
            // AddConfiguration is not reached.
            Codice.CM.Server.AddOrganization.AddMetadata(
                id, organizationName, metadataSourcePath, unityOrgId ?? string.Empty, type);

            Codice.CM.Server.AddOrganization.AddConfiguration(id, configSourcePath);
        }
    }
}
