/*
 * Declares organization deletion, addressed either by name or by numeric id.
 */
namespace Codice.CM.Server
{
    public interface IDeleteOrganization
    {
        void DeleteByOrganizationName(string organizationName);
        void DeleteByOrganizationId(uint organizationId);
    }
}
