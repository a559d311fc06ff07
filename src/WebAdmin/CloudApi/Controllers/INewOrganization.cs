/*
 * Adds organizations by id and name in three ways: created new with an owner and organization
 * info, registered as existing, or loaded from metadata and config paths on disk; existence is
 * checked by name.
 */
#nullable enable

using Codice.CM.Server.CloudProvider;

namespace WebAdmin.CloudApi.Controllers
{
    public interface INewOrganization
    {
        void CreateNew(uint id, string organizationName, string owner, string unityOrgId, Codice.CM.Server.Organizations.Type type, OrganizationInfo org);
        void RegisterExisting(uint id, string organizationName, string unityOrgId, Codice.CM.Server.Organizations.Type type);
        void AddFromDisk(uint id, string organizationName, string metadataSourcePath, string configSourcePath, string unityOrgId, Codice.CM.Server.Organizations.Type type);
        bool Exists(string organizationName);
    }
}
