/*
 * Declares the cloud workspace service. It covers creating and deleting workspaces, sharing them,
 * managing Uvcs and Git connections on a workspace, and publishing and pulling changes through
 * those connections. CreateWorkspace returns the RepId that the later calls take to address the
 * workspace. Only CreateWorkspace, ShareWorkspace, DeleteWorkspaceShare, CreateUvcsConnection and
 * UpdateUvcsConnectionMetadata take a trId; the others take just orgId, their own arguments, user
 * and clientMachine. The four publish and pull calls end with a CancellationToken.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Common.Workspaces;

namespace Codice.CM.Interfaces
{
    public interface IServerCloudWorkspaceHandler : Codice.CM.Server.ICmService
    {
        RepId CreateWorkspace(
            uint orgId,
            string name,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine);

        void DeleteWorkspace(
            uint orgId,
            RepId repId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Listing is paged by offset and count, which come after the options, and the result is a
        /// CloudWorkspaceList rather than a plain List.
        /// </summary>
        CloudWorkspaceList ListWorkspaces(
            uint orgId,
            ListCloudWorkspacesOptions options,
            int offset,
            int count,
            SEID user,
            string clientMachine);

        /// <summary>
        /// The caller is passed as callingUser because users already holds a List of SEID.
        /// DeleteWorkspaceShare takes the same users and sharedItemIds lists, without a name.
        /// </summary>
        void ShareWorkspace(
            uint orgId,
            RepId repId,
            string name,
            List<SEID> users,
            List<long> sharedItemIds,
            Guid trId,
            SEID callingUser,
            string clientMachine);

        void DeleteWorkspaceShare(
            uint orgId,
            RepId repId,
            List<SEID> users,
            List<long> sharedItemIds,
            Guid trId,
            SEID callingUser,
            string clientMachine);

        List<WorkspaceShareInfo> GetWorkspaceSharesForCallingUser(
            uint orgId,
            SEID user,
            string clientMachine);

        WorkspaceShareInfo GetWorkspaceShareForCallingUser(
            uint orgId,
            RepId repId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Returns a Guid. DeleteUvcsConnection, UpdateUvcsConnectionLocation and the two metadata
        /// calls take a Guid of this type as the connection id. The target is described by four
        /// values together: targetServer, targetRepId, targetId and targetType.
        /// </summary>
        Guid CreateUvcsConnection(
            uint orgId,
            RepId repId,
            string name,
            string path,
            string targetServer,
            RepId targetRepId,
            int targetId,
            UvcsConnectionTargetType targetType,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine);

        void DeleteUvcsConnection(
            uint orgId,
            RepId repId,
            Guid id,
            SEID user,
            string clientMachine);

        void UpdateUvcsConnectionLocation(
            uint orgId,
            RepId repId,
            Guid id,
            string name,
            string path,
            SEID user,
            string clientMachine);

        List<UvcsConnectionInfo> GetUvcsConnections(
            uint orgId,
            RepId repId,
            SEID user,
            string clientMachine);

        UvcsConnectionMetadata GetUvcsConnectionMetadata(
            uint orgId,
            RepId repId,
            Guid connectionId,
            SEID user,
            string clientMachine);

        int UpdateUvcsConnectionMetadata(
            uint orgId,
            RepId repId,
            Guid connectionId,
            UvcsConnectionMetadata metadata,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Returns nothing, unlike CreateUvcsConnection. PublishGitChanges and PullGitChanges take
        /// gitToken and gitTokenUser again on every call, while the Uvcs publish and pull calls
        /// take no credentials.
        /// </summary>
        void CreateGitConnection(
            uint orgId,
            RepId repId,
            string gitServerUrl,
            string gitBranchName,
            string gitToken,
            string gitTokenUser,
            Guid gitAccessId,
            SEID author,
            SEID user,
            string clientMachine);

        /// <summary>
        /// bPublishOnSubbranch and subbranchName are passed together, as in PublishUvcsChanges. ct
        /// is a standard CancellationToken the caller can signal to request cancellation.
        /// </summary>
        PublishResult PublishGitChanges(
            uint orgId,
            RepId repId,
            string gitToken,
            string gitTokenUser,
            string comment,
            bool bPublishOnSubbranch,
            string subbranchName,
            SEID user,
            string clientMachine,
            CancellationToken ct);

        PublishResult PublishUvcsChanges(
            uint orgId,
            RepId repId,
            string comment,
            bool bPublishOnSubbranch,
            string subbranchName,
            SEID user,
            string clientMachine,
            CancellationToken ct);

        /// <summary>
        /// Where the publish calls take a comment and a subbranch choice, the pull calls take a
        /// WorkbenchMergeResolution and bDiscardPendingPublish, and they return a PullResult
        /// instead of a PublishResult.
        /// </summary>
        PullResult PullGitChanges(
            uint orgId,
            RepId repId,
            string gitToken,
            string gitTokenUser,
            WorkbenchMergeResolution resolution,
            bool bDiscardPendingPublish,
            SEID user,
            string clientMachine,
            CancellationToken ct);

        PullResult PullUvcsChanges(
            uint orgId,
            RepId repId,
            WorkbenchMergeResolution resolution,
            bool bDiscardPendingPublish,
            SEID user,
            string clientMachine,
            CancellationToken ct);
    }
}
