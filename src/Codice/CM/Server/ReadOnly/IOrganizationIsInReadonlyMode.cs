/*
 * Asks by organization name whether it is read-only, returning the ReadonlyReason through an out
 * parameter.
 */
namespace Codice.CM.Server.ReadOnly
{
    public interface IOrganizationIsInReadonlyMode
    {
        bool IsInReadonlyMode(string organizationName, out ReadonlyReason reason);
    }
}
