/*
 * Values are implicit: Queued is 0 and Processing is 1, so a default value reads as Queued.
 */
namespace Codice.CM.Server.Cloud.OrganizationMoving
{
    public enum QueuedOrganizationStatus
    {
        Queued,
        Processing,
    }
}
