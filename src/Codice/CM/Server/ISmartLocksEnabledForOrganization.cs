/*
 * Declares a per-organization bool query for whether smart locks are enabled.
 */
namespace Codice.CM.Server
{
    public interface ISmartLocksEnabledForOrganization
    {
        bool IsEnabled(uint orgId);
    }
}
