/*
 * Holds a branch together with its review as one object.
 */
using Codice.CM.Common;

namespace WebAdmin.WebApi.Controllers.Find
{
    internal class BranchWithReview
    {
        internal BranchInfo Branch;
        internal ReviewInfo Review;
    }
}
