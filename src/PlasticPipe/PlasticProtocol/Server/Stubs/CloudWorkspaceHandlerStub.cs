/*
 * Turns cloud workspace, workspace share and Uvcs connection requests into calls on
 * IServerCloudWorkspaceHandler. ProcessMessage maps each method id to a private method that reads
 * the request, calls Notify, then calls the handler with the organization id from GetOrgId and the
 * user and machine name. Five calls also receive the current transaction: creating and sharing a
 * workspace, deleting a share, creating a connection and updating its metadata; the others,
 * including deleting a workspace or a connection, get none. The two create calls also receive the
 * author. The handler, organization resolver and method range are fixed in the constructor.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    /// <summary>
    /// Decodes cloud workspace, workspace share and Uvcs connection requests and calls
    /// IServerCloudWorkspaceHandler with the caller from CmCallContext.Current.
    /// </summary>
    internal class CloudWorkspaceHandlerStub : IStub
    {
        internal CloudWorkspaceHandlerStub(IServerCloudWorkspaceHandler handler,
            IGetOrganizationId getOrganizationId)
        {
            mCloudWorkspaceHandler = handler;
            mGetOrganizationId = getOrganizationId;
            mMethodRange = new MethodRange();
            // CreateCloudWorkspace and DeleteCloudWorkspaceShare are the first and last cases of
            // the switch, and these are the bounds Handles checks.
            mMethodRange.Begin = PlasticMethods.CreateCloudWorkspace;
            mMethodRange.End = PlasticMethods.DeleteCloudWorkspaceShare;
        }

        /// <summary>
        /// Answers from mMethodRange alone; a new method needs both a case in ProcessMessage and an
        /// id the range accepts.
        /// </summary>
        public bool Handles(PlasticMethods method)
        {
            return mMethodRange.Contains(method);
        }

        /// <summary>
        /// Each method deserializes the whole request, calls Notify, then calls the handler.
        /// A method in the range without a case gets null back.
        /// </summary>
        public INetworkMessage ProcessMessage(
            PlasticMethods method,
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            // Each id is matched explicitly, so the order of the cases has no effect on which
            // method runs.
            switch (method)
            {
                case PlasticMethods.CreateCloudWorkspace:
                    return CreateCloudWorkspace(reader, finished);

                case PlasticMethods.ShareCloudWorkspace:
                    return ShareCloudWorkspace(reader, finished);

                case PlasticMethods.GetCloudWorkspaceShare:
                    return GetCloudWorkspaceShare(reader, finished);

                case PlasticMethods.GetCloudWorkspaceShares:
                    return GetCloudWorkspaceShares(reader, finished);

                case PlasticMethods.DeleteCloudWorkspace:
                    return DeleteCloudWorkspace(reader, finished);

                case PlasticMethods.ListCloudWorkspaces:
                    return ListCloudWorkspaces(reader, finished);

                case PlasticMethods.CreateUvcsConnection:
                    return CreateUvcsConnection(reader, finished);

                case PlasticMethods.DeleteUvcsConnection:
                    return DeleteUvcsConnection(reader, finished);

                case PlasticMethods.UpdateUvcsConnectionLocation:
                    return UpdateUvcsConnectionLocation(reader, finished);

                case PlasticMethods.GetUvcsConnections:
                    return GetUvcsConnections(reader, finished);

                case PlasticMethods.GetUvcsConnectionMetadata:
                    return GetUvcsConnectionMetadata(reader, finished);

                case PlasticMethods.UpdateUvcsConnectionMetadata:
                    return UpdateUvcsConnectionMetadata(reader, finished);

                case PlasticMethods.DeleteCloudWorkspaceShare:
                    return DeleteCloudWorkspaceShare(reader, finished);

                default:
                    return null;
            }
        }

        /// <summary>
        /// Uses the call context's author and transaction along with the request's Name; the
        /// handler's return value becomes the response's RepId, the only field this reply fills.
        /// </summary>
        INetworkMessage CreateCloudWorkspace(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CreateCloudWorkspaceMessage requestMsg = new CreateCloudWorkspaceMessage();
            requestMsg.Deserialize(reader);
            // As in every method here, Notify comes after Deserialize has read the whole request
            // and before the handler is called.
            finished.Notify();

            CreateCloudWorkspaceResponseMessage rspMessage = new CreateCloudWorkspaceResponseMessage();
            rspMessage.RepId = mCloudWorkspaceHandler.CreateWorkspace(
                GetOrgId(),
                requestMsg.Name,
                CmCallContext.Current.GetAuthor(),
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// Passes the workspace's RepId, a Name, the Users and the SharedItemIds in one call; the
        /// reply is an empty VoidMessage, built only after the handler returns.
        /// </summary>
        INetworkMessage ShareCloudWorkspace(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ShareCloudWorkspaceMessage requestMsg = new ShareCloudWorkspaceMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            mCloudWorkspaceHandler.ShareWorkspace(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.Name,
                requestMsg.Users,
                requestMsg.SharedItemIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Takes no user from the request: the share returned is the one for the calling user from
        /// the call context, for the given RepId.
        /// </summary>
        INetworkMessage GetCloudWorkspaceShare(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetWorkspaceShareMessage requestMsg = new GetWorkspaceShareMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            WorkspaceShareResponseMessage rspMessage = new WorkspaceShareResponseMessage();
            rspMessage.WorkspaceShare = mCloudWorkspaceHandler.GetWorkspaceShareForCallingUser(
                GetOrgId(),
                requestMsg.RepId,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// The request body is read as a VoidMessage, so the reader still advances past whatever
        /// VoidMessage reads before Notify; the shares are looked up for the calling user in the
        /// call context.
        /// </summary>
        INetworkMessage GetCloudWorkspaceShares(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage requestMsg = new VoidMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            WorkspaceShareListResponseMessage rspMessage = new WorkspaceShareListResponseMessage();
            rspMessage.WorkspaceShares = mCloudWorkspaceHandler.GetWorkspaceSharesForCallingUser(
                GetOrgId(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// Deletes by RepId with only user and machine name; unlike the share methods, no
        /// transaction is passed.
        /// </summary>
        INetworkMessage DeleteCloudWorkspace(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            DeleteCloudWorkspaceMessage requestMsg = new DeleteCloudWorkspaceMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            mCloudWorkspaceHandler.DeleteWorkspace(
                GetOrgId(),
                requestMsg.RepId,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Options, Offset and Count go to the handler unchanged; any check on their ranges is left
        /// to it.
        /// </summary>
        INetworkMessage ListCloudWorkspaces(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ListWorkspacesMessage requestMsg = new ListWorkspacesMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            CloudWorkspaceListResponseMessage rspMessage = new CloudWorkspaceListResponseMessage();
            rspMessage.CloudWorkspaceList = mCloudWorkspaceHandler.ListWorkspaces(
                GetOrgId(),
                requestMsg.Options,
                requestMsg.Offset,
                requestMsg.Count,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// The largest call here: the connection's RepId, Name and Path plus TargetServer,
        /// TargetRepId, TargetId and TargetType, with author and transaction; the handler's Guid
        /// becomes the reply.
        /// </summary>
        INetworkMessage CreateUvcsConnection(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CreateUvcsConnectionMessage requestMsg = new CreateUvcsConnectionMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            GuidMessage rspMessage = new GuidMessage();
            rspMessage.Guid = mCloudWorkspaceHandler.CreateUvcsConnection(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.Name,
                requestMsg.Path,
                requestMsg.TargetServer,
                requestMsg.TargetRepId,
                requestMsg.TargetId,
                requestMsg.TargetType,
                CmCallContext.Current.GetAuthor(),
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// Identifies the connection by RepId and Id and passes no transaction; an exception from
        /// the handler leaves ProcessMessage before the VoidMessage is built.
        /// </summary>
        INetworkMessage DeleteUvcsConnection(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            DeleteUvcsConnectionMessage requestMsg = new DeleteUvcsConnectionMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            mCloudWorkspaceHandler.DeleteUvcsConnection(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.Id,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Sends Name and Path for the connection given by RepId and Id; the target fields passed
        /// at creation are not part of this request.
        /// </summary>
        INetworkMessage UpdateUvcsConnectionLocation(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            UpdateUvcsConnectionLocationMessage requestMsg = new UpdateUvcsConnectionLocationMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            mCloudWorkspaceHandler.UpdateUvcsConnectionLocation(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.Id,
                requestMsg.Name,
                requestMsg.Path,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Returns the handler's connections for RepId in one response; unlike ListCloudWorkspaces,
        /// no Offset or Count is passed.
        /// </summary>
        INetworkMessage GetUvcsConnections(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetUvcsConnectionsMessage requestMsg = new GetUvcsConnectionsMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            UvcsConnectionListResponseMessage rspMessage = new UvcsConnectionListResponseMessage();
            rspMessage.UvcsConnections = mCloudWorkspaceHandler.GetUvcsConnections(
                GetOrgId(),
                requestMsg.RepId,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// Looks the metadata up by RepId and ConnectionId and passes no transaction.
        /// </summary>
        INetworkMessage GetUvcsConnectionMetadata(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetUvcsConnectionMetadataMessage requestMsg = new GetUvcsConnectionMetadataMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            GetUvcsConnectionMetadataResponseMessage rspMessage = new GetUvcsConnectionMetadataResponseMessage();
            // The reply's Version is copied from the request's MaxResponseVersion as is; this stub
            // does not cap or adjust it, so the reply follows whatever version the client sent.
            rspMessage.Version = requestMsg.MaxResponseVersion;
            rspMessage.Metadata = mCloudWorkspaceHandler.GetUvcsConnectionMetadata(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.ConnectionId,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// Metadata goes to the handler within the caller's transaction, and the Id it returns is
        /// sent back in a SaveUvcsConnectionMetadataResponseMessage.
        /// </summary>
        INetworkMessage UpdateUvcsConnectionMetadata(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            UpdateUvcsConnectionMetadataMessage requestMsg = new UpdateUvcsConnectionMetadataMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            SaveUvcsConnectionMetadataResponseMessage rspMessage = new SaveUvcsConnectionMetadataResponseMessage();
            rspMessage.Id = mCloudWorkspaceHandler.UpdateUvcsConnectionMetadata(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.ConnectionId,
                requestMsg.Metadata,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// Takes the same Users and SharedItemIds as ShareCloudWorkspace, without a Name, and runs
        /// within the current transaction.
        /// </summary>
        INetworkMessage DeleteCloudWorkspaceShare(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            DeleteWorkspaceShareMessage requestMsg = new DeleteWorkspaceShareMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            mCloudWorkspaceHandler.DeleteWorkspaceShare(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.Users,
                requestMsg.SharedItemIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Resolves the caller's organization through mGetOrganizationId on each request; being the
        /// first argument, it runs before the CmCallContext.Current values after it.
        /// </summary>
        uint GetOrgId()
        {
            return mGetOrganizationId.Get(CmCallContext.Current.GetOrganization());
        }

        /// <summary>
        /// Set once in the constructor; no request data is kept in fields.
        /// </summary>
        readonly MethodRange mMethodRange;
        readonly IServerCloudWorkspaceHandler mCloudWorkspaceHandler;
        readonly IGetOrganizationId mGetOrganizationId;
    }
}
