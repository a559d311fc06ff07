/*
 * Orders a set of added, deleted and moved differences through DependenciesChecker and returns the
 * operations it finds applicable. When the checker reports failure, each non-applicable operation
 * becomes a localized ErrorMessage appended to the caller's list. Each operation's path comes
 * first from MergePathResolver, falls back to the mount's full path for the difference when the
 * resolver gives null or empty, and is then passed to GetClientFullPath with the workspace path.
 * Moves also resolve their source path the same way, and that source path keys their message.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;

namespace Codice.CM.Common.Update.Partial
{
    public static class GetSortedOperations
    {
        /// <summary>
        /// errorMessages is only appended to; the returned list is whatever applicable list the
        /// checker produced, including when it reports failure.
        /// </summary>
        public static List<Difference> Get(
            string workspacePath,
            MountPointWithPath mount,
            List<DiffChanged> added,
            List<DiffChanged> deleted,
            List<DiffMoved> moved,
            MergePathResolver pathResolver,
            DependenciesChecker dependenciesChecker,
            List<ErrorMessage> errorMessages)
        {
            List<Difference> applicableOps;
            List<Difference> nonApplicableOps;
            Dictionary<Difference, string> nonApplicableReasons;

            if (!dependenciesChecker.TryGetSortedOperations(added, deleted, moved, 
                out applicableOps, out nonApplicableOps, out nonApplicableReasons))
            {
                // Messages are built only when the checker returns false; the reasons dictionary
                // it fills is not used here.
                ReportNotApplicableOperations(
                    workspacePath,
                    mount,
                    nonApplicableOps,
                    pathResolver,
                    errorMessages);
            }

            return applicableOps;
        }

        static void ReportNotApplicableOperations(
            string workspacePath,
            MountPointWithPath mount,
            List<Difference> nonApplicableOps,
            MergePathResolver pathResolver,
            List<ErrorMessage> errorMessages)
        {
            foreach (Difference operation in nonApplicableOps)
            {
                // Fallback example: an empty result from the resolver means the path is rebuilt
                // from the mount and operation.Path.
                string fullCmPath = pathResolver.GetDifferencePath(operation);

                if (string.IsNullOrEmpty(fullCmPath))
                    fullCmPath = mount.GetFullCmPath(operation.Path);

                string fullClientPath = GetClientFullPath.Get(workspacePath, fullCmPath);

                // A status other than Added, Deleted or Moved adds no message.
                switch (operation.Status)
                {
                    case Difference.DiffNodeStatus.Added:
                        errorMessages.Add(
                            new ErrorMessage(
                                fullClientPath,
                                CommonLocalization.GetString(
                                    CommonLocalization.Name.AddNotApplicable,
                                    fullClientPath)));
                        break;

                    case Difference.DiffNodeStatus.Deleted:
                        errorMessages.Add(
                            new ErrorMessage(
                                fullClientPath,
                                CommonLocalization.GetString(
                                    CommonLocalization.Name.DeleteNotApplicable,
                                    fullClientPath)));
                        break;

                    case Difference.DiffNodeStatus.Moved:
                        // The cast relies on every difference with Moved status being a DiffMoved.
                        DiffMoved movedOperation = (DiffMoved)operation;
                        string fullSrcCmPath = pathResolver.GetMovedSrcPath(movedOperation);

                        if (string.IsNullOrEmpty(fullSrcCmPath))
                            fullSrcCmPath = mount.GetFullCmPath(movedOperation.SrcPath);

                        string fullSrcClientPath = GetClientFullPath.Get(
                            workspacePath, fullSrcCmPath);

                        // The message is keyed by the source client path while its text names the
                        // destination path; here the text is formatted with string.Format rather
                        // than by passing the path to GetString.
                        errorMessages.Add(
                            new ErrorMessage(
                                fullSrcClientPath, 
                                string.Format(
                                    CommonLocalization.GetString(
                                        CommonLocalization.Name.MoveNotApplicable),
                                    fullClientPath)));
                        break;
                }
            }
        }
    }
}
