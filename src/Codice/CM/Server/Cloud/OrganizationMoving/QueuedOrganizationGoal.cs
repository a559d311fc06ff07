/*
 * Values are implicit: CleanUp is 0, Sync is 1 and Move is 2, so the default value is CleanUp.
 */
namespace Codice.CM.Server.Cloud.OrganizationMoving
{
    public enum QueuedOrganizationGoal
    {
        CleanUp,
        Sync,
        Move,
    }
}
