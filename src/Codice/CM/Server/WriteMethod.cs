/*
 * Classifies protocol methods as writes for WaitForWriteMethodsToEnd, matching on the call's
 * method value. Every method listed in the switch yields true, and any unlisted value yields
 * false. A mutating method therefore holds up that wait only if it appears here.
 */
using PlasticPipe.PlasticProtocol.Messages;

namespace Codice.CM.Server
{
    internal static class WriteMethod
    {
        internal static bool Is(PlasticMethods method)
        {
            switch (method)
            {
                // Internal is listed with the writes, so every internal call is treated as one.
                case PlasticMethods.Internal:
                case PlasticMethods.CreateRepository:
                case PlasticMethods.CreateRepositoryWithGuid:
                case PlasticMethods.AddRepository:
                case PlasticMethods.DeleteRepository:
                case PlasticMethods.RenameRepository:
                case PlasticMethods.CreateRepositorySubscription:
                case PlasticMethods.UpdateRepositorySubscription:
                // The branch, trigger, attribute and marker entries each list their create,
                // delete, rename or update variants separately, including the UtcTicks forms. Each
                // variant must appear on its own to be counted.
                case PlasticMethods.CreateBranch:
                case PlasticMethods.CreateBranchWithUtcTicks:
                case PlasticMethods.DeleteBranch:
                case PlasticMethods.RenameBranch:
                case PlasticMethods.UpdateBranchHead:
                case PlasticMethods.HideBranches:
                case PlasticMethods.UnhideBranches:
                case PlasticMethods.CreateTrigger:
                case PlasticMethods.DeleteTrigger:
                case PlasticMethods.UpdateTrigger:
                case PlasticMethods.CreateAttribute:
                case PlasticMethods.DeleteAttribute:
                case PlasticMethods.RenameAttribute:
                case PlasticMethods.AddAttributesToObjects:
                case PlasticMethods.DeleteAttributeFromObject:
                case PlasticMethods.CreateMarker:
                case PlasticMethods.CreateMarkerWithUtcTimeTicks:
                case PlasticMethods.DeleteMarker:
                case PlasticMethods.RenameMarker:
                case PlasticMethods.MarkChangeset:
                // Reviews, comments, reviewers and merge request edits are writes too, so the wait
                // also covers code review activity.
                case PlasticMethods.CreateReview:
                case PlasticMethods.DeleteReview:
                case PlasticMethods.EditReview:
                case PlasticMethods.CreateComment:
                case PlasticMethods.DeleteComment:
                case PlasticMethods.EditComment:
                case PlasticMethods.CreateCodeReviewComment:
                case PlasticMethods.CreateCodeReviewCommentReply:
                case PlasticMethods.SetCodeReviewCommentAppliedInChangeset:
                case PlasticMethods.AddReviewer:
                case PlasticMethods.RemoveReviewer:
                case PlasticMethods.UpdateReviewer:
                case PlasticMethods.EditReviewTitle:
                case PlasticMethods.EditMergeRequestStatus:
                case PlasticMethods.EditMergeRequestDestinationBranch:
                case PlasticMethods.CreateCloudWorkspace:
                case PlasticMethods.ShareCloudWorkspace:
                case PlasticMethods.DeleteCloudWorkspace:
                case PlasticMethods.CreateUvcsConnection:
                case PlasticMethods.DeleteUvcsConnection:
                case PlasticMethods.UpdateUvcsConnectionLocation:
                case PlasticMethods.UpdateUvcsConnectionMetadata:
                case PlasticMethods.DeleteCloudWorkspaceShare:
                case PlasticMethods.CreateReviewSubscription:
                case PlasticMethods.UpdateReviewSubscription:
                // Data uploads and checkins are listed under several names, such as single, batch
                // and packet forms. Each name must be listed for the wait to cover it.
                case PlasticMethods.SetObjectData:
                case PlasticMethods.SetObjectsData:
                case PlasticMethods.RemoveFilesData:
                case PlasticMethods.TryCheckIn:
                case PlasticMethods.CheckIn:
                case PlasticMethods.CheckInChangedTree:
                case PlasticMethods.ChangeRevisionType:
                // ExecuteQuery is listed as a whole, so any query call counts as a write whatever
                // it contains.
                case PlasticMethods.ExecuteQuery:
                case PlasticMethods.UpdateObject:
                case PlasticMethods.MergeTo:
                case PlasticMethods.ArchiveData:
                case PlasticMethods.UnarchiveData:
                // Classification goes by membership only, so GetNewRepositoryIds counts as a write
                // here.
                case PlasticMethods.GetNewRepositoryIds:
                case PlasticMethods.MoveChangeset:
                case PlasticMethods.DeleteChangeset:
                case PlasticMethods.ResetRepositoryDateIfEmpty:
                case PlasticMethods.SetObjectsDataPacket:
                // Changes to permissions, inheritance, ownership and user activation state are
                // writes as well.
                case PlasticMethods.SetPermissions:
                case PlasticMethods.RemovePermissions:
                case PlasticMethods.RemoveInheritance:
                case PlasticMethods.AddInheritance:
                case PlasticMethods.ReplaceInheritance:
                case PlasticMethods.SetOwner:
                case PlasticMethods.ActivateUser:
                case PlasticMethods.DeactivateUser:
                    return true;
                // This second group returns true, exactly like the first.
                case PlasticMethods.CreateSecuredPath:
                case PlasticMethods.UpdateSecuredPath:
                case PlasticMethods.DeleteSecuredPath:
                case PlasticMethods.StartFetch:
                case PlasticMethods.StartImportPackage:
                    return true;
                // Any unlisted method is not a write and does not hold up
                // WaitForWriteMethodsToEnd.
                default:
                    return false;
            }
        }
    }
}
