/*
 * Checkin item data holding a cloud workspace file revision id, -1 until set.
 */
namespace WebAdmin.WorkspaceApi.Controllers.Uvcs.CheckIn
{
    using Codice.CM.Common.Tree;

    public class CloudWorkspaceCheckinItemData : CheckinItemData
    {
        public long CloudWorkspaceFileRevisionId = -1;
    }
}
