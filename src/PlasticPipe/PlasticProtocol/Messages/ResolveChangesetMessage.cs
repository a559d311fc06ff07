/*
 * Uses the same RepId and GUID wire layout as GetChangesetsOnBranchMessage by inheriting from it
 * with no changes.
 */
namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ResolveChangesetMessage : GetChangesetsOnBranchMessage
    {
    }
}
