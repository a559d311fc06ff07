/*
 * Declares Try-pattern lookups of an organization's Organizations.Type, either by id or by name.
 */
namespace Codice.CM.Server
{
    public interface IGetOrganizationType
    {
        bool TryGetOrganizationType(uint orgId, out Organizations.Type type);
        bool TryGetOrganizationType(string organizationName, out Organizations.Type type);
    }
}
