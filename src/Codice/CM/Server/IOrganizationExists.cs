/*
 * Declares existence checks for an organization, by name or by numeric id.
 */
namespace Codice.CM.Server
{
    public interface IOrganizationExists
    {
        bool ExistsWithName(string organizationName);
        bool ExistsWithId(uint organizationId);
    }
}
