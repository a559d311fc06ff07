/*
 * Adds no members, so it carries exactly what GetChangesetsOnBranchMessage carries.
 */
namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetObjectIdMessage : GetChangesetsOnBranchMessage
    {
    }
}
