using Codice.CM.Common.Tree;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs.Update
{
    /// <summary>
    /// Check-in data that also carries the source repository revision.
    /// </summary>
    public class OutOfDateCheckinItemData : CheckinItemData
    {
        /// <summary>
        /// A value of -1 means no repository revision, so the item gets no blob mapping.
        /// </summary>
        public long UvcsRevisionId = -1L;
    }
}
