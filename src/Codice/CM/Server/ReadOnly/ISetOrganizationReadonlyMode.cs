/*
 * Switches read-only mode on or off for an organization given by numeric id, each call carrying a
 * ReadonlyReason.
 */
namespace Codice.CM.Server.ReadOnly
{
    public interface ISetOrganizationReadonlyMode
    {
        void Enable(uint orgId, ReadonlyReason reason);
        void Disable(uint orgId, ReadonlyReason reason);
    }
}
