/*
 * Declares organization status lookups that return a string, by name or by id.
 */
namespace Codice.CM.Server
{
    public interface IGetOrganizationStatus
    {
        string GetStatusByName(string organizationName);
        string GetStatusById(uint organizationId);
    }
}
