/*
 * Declares a check, by organization name, of whether that organization is migrated.
 */
namespace Codice.CM.Server
{
    public interface IOrganizationMigrated
    {
        bool IsMigrated(string organizationName);
    }
}
