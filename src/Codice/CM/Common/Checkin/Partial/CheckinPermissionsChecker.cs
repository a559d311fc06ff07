/*
 * Runs a trial checkin of the head changed tree against a branch through the item handler and
 * reduces the outcome to an ErrorType. CheckPermissions builds a TryCheckinSource from the head
 * changeset and comment, calls TryCheckIn and passes the returned per-item exceptions to
 * CheckTryCheckinResult. A merge-needed or "CS_NOT_FOUND" error becomes OutOfDateHead, whether it
 * is thrown or returned. When errors are ignored, path-security errors are recorded through
 * IAddIgnoredError and give NotAllowedChanges; any other error is thrown to the caller.
 */
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;

namespace Codice.CM.Common.Checkin.Partial
{
    internal static class CheckinPermissionsChecker
    {
        internal enum ErrorType
        {
            None,
            OutOfDateHead,
            NotAllowedChanges
        }

        internal interface IAddIgnoredError
        {
            void Add(MountPointId mountId, object itemId, CmException ex);
        }

        //////////////////////////////////////
        //           Public
        //////////////////////////////////////

        internal static ErrorType CheckPermissions(
            MountPointId mountId,
            RepId repId,
            ChangedNode headChgTree,
            long headCsetId,
            long branchId,
            string comment,
            bool bIgnoreErrors,
            IAddIgnoredError addIgnoreError,
            IItemHandler itemHandler)
        {
            // The head changeset id is passed as loadedChangesetId, together with the checkin
            // comment.
            TryCheckinSource source = BuildTryCheckinSource(headCsetId, comment);
            try
            {
                CheckinException[] exceptions = itemHandler.TryCheckIn(repId, branchId, headChgTree, source,
                    TryCheckinOptions.IsGluonTryCheckin);

                return CheckTryCheckinResult(mountId, exceptions, bIgnoreErrors, addIgnoreError);
            }
            catch (CmMergeNeededException)
            {
                return ErrorType.OutOfDateHead;
            }
            catch (CmException e)
            {
                // A missing changeset is handled like an out-of-date head; any other CmException
                // propagates unchanged.
                if (e.KeyMessage == "CS_NOT_FOUND")
                    return ErrorType.OutOfDateHead;
                throw;
            }
        }

        //////////////////////////////////////
        //           Private
        //////////////////////////////////////

        static TryCheckinSource BuildTryCheckinSource(
            long headCset,
            string comment)
        {
            TryCheckinSource result = new TryCheckinSource();
            result.comment = comment;
            result.loadedChangesetId = headCset;
            return result;
        }

        static ErrorType CheckTryCheckinResult(
            MountPointId mountId,
            CheckinException[] exceptions,
            bool bIgnoreErrors,
            IAddIgnoredError addIgnoredError)
        {
            // The result starts as None, so a null or empty exception array means the trial
            // checkin found nothing to report.
            ErrorType result = ErrorType.None;
            if (exceptions == null || exceptions.Length == 0)
                return result;

            foreach (CheckinException e in exceptions)
            {
                // Same-data errors are skipped and never affect the result.
                if (e.Exception.KeyMessage == "CANT_CHECKIN_SAME_DATA")
                    continue;

                // This returns at once, even if path-security errors were already passed to
                // addIgnoredError in earlier iterations.
                if (e.Exception.KeyMessage == "CS_NOT_FOUND")
                    return ErrorType.OutOfDateHead;

                // Merge-needed only sets OutOfDateHead while the result is still None, so an
                // earlier NotAllowedChanges is kept. A later path-security error still overwrites
                // OutOfDateHead with NotAllowedChanges.
                if (e.Exception is CmMergeNeededException)
                {
                    if (result == ErrorType.None)
                        result = ErrorType.OutOfDateHead;
                    continue;
                }

                // Without bIgnoreErrors, the first remaining error is thrown. With it, only
                // CmPathSecurityException is tolerated.
                if (!bIgnoreErrors)
                    throw e.Exception;

                if (!(e.Exception is CmPathSecurityException))
                    throw e.Exception;

                // addIgnoredError is only used here, so it is dereferenced only when a
                // path-security error is being ignored.
                addIgnoredError.Add(mountId, e.ItemId, e.Exception);
                result = ErrorType.NotAllowedChanges;
            }

            return result;
        }
    }
}
