/*
 * Declares the check, by organization id, of whether merge requests are enabled.
 */
namespace Codice.CM.Server
{
    public interface IMergeRequestEnabledForOrganization
    {
        bool IsEnabled(uint orgId);
    }
}
