/*
 * Validation helpers that return false and set an ObjectResult problem when a workspace's UVCS
 * connections or target cannot be used. Only a single connection at the root path "/" passes, and
 * write operations also need a changeset or branch target.
 */
using System.Collections.Generic;

using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common.Workspaces;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs
{
    static class CheckUvcsConnection
    {
        /// <summary>
        /// A workspace with no connection fails here with a bad-request result.
        /// </summary>
        internal static bool TryEnsureRequiredValidConnection(
            List<WorkspaceUvcsConnectionMetadata> uvcsConnections,
            out ObjectResult problemResult)
        {
            problemResult = null;

            if (uvcsConnections.Count == 0)
            {
                problemResult = BuildProblemResult.FromBadRequestMessage(
                    "Workspace is not connected to UVCS.");
                return false;
            }

            return TryEnsureValidConnection(uvcsConnections, out problemResult);
        }

        /// <summary>
        /// Having no connection counts as valid. Only an existing connection has to pass the
        /// checks.
        /// </summary>
        internal static bool TryEnsureValidConnectionIfExists(
            List<WorkspaceUvcsConnectionMetadata> uvcsConnections,
            out ObjectResult problemResult)
        {
            problemResult = null;

            if (uvcsConnections.Count == 0)
                return true;

            return TryEnsureValidConnection(uvcsConnections, out problemResult);
        }

        /// <summary>
        /// Reads element 0 without a check, so the list must not be empty. Both callers above
        /// ensure this.
        /// </summary>
        internal static bool TryEnsureValidConnection(
            List<WorkspaceUvcsConnectionMetadata> uvcsConnections,
            out ObjectResult problemResult)
        {
            problemResult = null;

            if (uvcsConnections.Count > 1)
            {
                problemResult = BuildProblemResult.FromNotSupportedErrorMessage(
                    "Multiple UVCS connections are not supported yet.");
                return false;
            }

            // The path must be exactly "/"; string.Equals compares ordinally, so any other
            // spelling fails.
            if (!uvcsConnections[0].Path.Equals("/"))
            {
                problemResult = BuildProblemResult.FromNotSupportedErrorMessage(
                    "UVCS connection outside the root path is not supported yet.");
                return false;
            }

            return true;
        }

        internal static bool TryEnsureValidTargetForWriteOperation(
            WorkspaceUvcsConnectionMetadata uvcsConnection,
            string operationName,
            out ObjectResult targetProblemResult)
        {
            targetProblemResult = null;

            // Any target type other than Changeset or Branch is rejected, and the message names
            // that type and the operation.
            if (uvcsConnection.Metadata.TargetType != UvcsConnectionTargetType.Changeset &&
                uvcsConnection.Metadata.TargetType != UvcsConnectionTargetType.Branch)
            {
                targetProblemResult = BuildProblemResult.FromBadRequestMessage(
                    $"You are working on a {uvcsConnection.Metadata.TargetType}. {operationName} is not allowed");
                return false;
            }

            return true;
        }
    }
}
