/*
 * Declares organization name lookup by id, in a direct form and a Try form with an out parameter.
 */
namespace Codice.CM.Server
{
    public interface IGetOrganizationName
    {
        string GetOrganizationName(uint orgId);
        bool TryGetOrganizationName(uint organizationId, out string organizationName);
    }
}
