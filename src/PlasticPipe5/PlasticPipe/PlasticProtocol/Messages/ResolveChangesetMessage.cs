/*
 * Adds nothing to GetChangesetsOnBranchMessage: same fields and same wire layout under a distinct
 * type.
 */
namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class ResolveChangesetMessage : GetChangesetsOnBranchMessage
    {
    }
}
