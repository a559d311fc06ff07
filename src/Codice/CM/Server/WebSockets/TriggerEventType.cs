/*
 * Enumerates the four event kinds a trigger can be raised for.
 */
namespace Codice.CM.Server.WebSockets
{
    public enum TriggerEventType
    {
        NewChangesets,
        BranchAttributeChanged,
        CodeReviewChanged,
        RepositoryRenamed
    }
}
