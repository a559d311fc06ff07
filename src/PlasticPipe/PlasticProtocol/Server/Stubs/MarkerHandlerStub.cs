/*
 * Serves label (marker) operations on the server: existence checks, creation, deletion, renaming,
 * attaching to a changeset, and lookup by id, by name or as a full list. ProcessMessage maps each
 * method in the stub's fixed range to a private method. Each private method reads its request
 * message, reports that reading is done, and then calls IServerMarkerHandler. The call carries the
 * organization id resolved for this call and the transaction, user and machine name from
 * CmCallContext.Current. Lookups return response messages that hold the handler's result. Changes
 * with nothing to return answer with a VoidMessage.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    /// <summary>
    /// Decodes label (marker) requests and calls IServerMarkerHandler within the caller's
    /// transaction; creations carry the caller's author.
    /// </summary>
    internal class MarkerHandlerStub : IStub
    {
        internal MarkerHandlerStub(IServerMarkerHandler handler,
            IGetOrganizationId getOrganizationId)
        {
            mMarkerHandler = handler;
            mGetOrganizationId = getOrganizationId;
            // Begin and End are assigned only here and the field is readonly, so the set of
            // methods Handles accepts stays fixed for the life of the stub.
            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.CheckMarkerExists;
            mMethodRange.End = PlasticMethods.GetMarkerList;
        }

        public bool Handles(PlasticMethods method)
        {
            // Acceptance depends only on MethodRange, independent of the switch below, so adding a
            // case without widening the range, or the reverse, makes the two disagree.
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
            switch (method)
            {
                case PlasticMethods.CheckMarkerExists:
                    return CheckMarkerExists(reader, finished);

                case PlasticMethods.CreateMarker:
                    return CreateMarker(reader, finished);

                case PlasticMethods.CreateMarkerWithUtcTimeTicks:
                    return CreateMarkerWithUtcTimeTicks(reader, finished);

                case PlasticMethods.DeleteMarker:
                    return DeleteMarker(reader, finished);

                case PlasticMethods.RenameMarker:
                    return RenameMarker(reader, finished);

                case PlasticMethods.MarkChangeset:
                    return MarkChangeset(reader, finished);

                case PlasticMethods.GetMarkerInfo:
                    return GetMarkerInfo(reader, finished);

                case PlasticMethods.GetMarkerInfoByName:
                    return GetMarkerInfoByName(reader, finished);

                case PlasticMethods.GetMarkerList:
                    return GetMarkerList(reader, finished);

                default:
                    return null;
            }
        }

        INetworkMessage CheckMarkerExists(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CheckMarkerExistsMessage requestMsg = new CheckMarkerExistsMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            BoolResponseMessage rspMessage = new BoolResponseMessage();
            // The handler's boolean answer is sent back as is; the request's whole MarkerInfo is
            // passed in, not just a name or id.
            rspMessage.Response = mMarkerHandler.CheckMarkerExists(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.MarkerInfo,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage CreateMarker(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CreateMarkerMessage requestMsg = new CreateMarkerMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            MarkerInfoResponseMessage rspMessage = new MarkerInfoResponseMessage();
            // Unlike the other calls, creation also passes the author from the call context, so
            // the new label is attributed to the caller's author rather than to anything in the
            // request.
            rspMessage.MarkerInfo = mMarkerHandler.CreateMarker(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.MarkerInfo,
                CmCallContext.Current.GetAuthor(),
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage CreateMarkerWithUtcTimeTicks(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CreateMarkerWithUtcTimeTicksMessage requestMsg = new CreateMarkerWithUtcTimeTicksMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            MarkerInfoResponseMessage rspMessage = new MarkerInfoResponseMessage();
            // Calls the same handler method as CreateMarker, but with the UtcTimeTicks the client
            // sent; the two creation paths differ only in that argument.
            rspMessage.MarkerInfo = mMarkerHandler.CreateMarker(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.MarkerInfo,
                requestMsg.UtcTimeTicks,
                CmCallContext.Current.GetAuthor(),
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage DeleteMarker(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            DeleteMarkerMessage requestMsg = new DeleteMarkerMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            // Deletion is by id; the reply carries no data, so a missing label or a refusal can
            // only reach the client as an exception thrown by the handler.
            mMarkerHandler.DeleteMarker(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.MarkerId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage RenameMarker(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            RenameMarkerMessage requestMsg = new RenameMarkerMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            // Only the label id and new name are sent; whether the name is valid or already used
            // is left to the handler.
            mMarkerHandler.RenameMarker(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.MarkerId,
                requestMsg.NewName,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage MarkChangeset(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            MarkChangesetMessage requestMsg = new MarkChangesetMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            // Links the label given by MarkerId to the changeset given by CsetId in the same
            // repository; the reply is empty, as with the other changes.
            mMarkerHandler.MarkChangeset(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.MarkerId,
                requestMsg.CsetId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage GetMarkerInfo(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetMarkerInfoMessage requestMsg = new GetMarkerInfoMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            MarkerInfoResponseMessage rspMessage = new MarkerInfoResponseMessage();
            // The handler's MarkerInfo, whatever it is, is put into the same response type that
            // the creation calls use.
            rspMessage.MarkerInfo = mMarkerHandler.GetMarkerInfo(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.MarkerId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetMarkerInfoByName(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetMarkerInfoByNameMessage requestMsg = new GetMarkerInfoByNameMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            MarkerInfoResponseMessage rspMessage = new MarkerInfoResponseMessage();
            // Same as GetMarkerInfo, but the label is looked up by name within the repository.
            rspMessage.MarkerInfo = mMarkerHandler.GetMarkerInfoByName(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.MarkerName,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetMarkerList(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetMarkerListMessage requestMsg = new GetMarkerListMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            MarkerInfoListResponseMessage rspMessage = new MarkerInfoListResponseMessage();
            // Returns the handler's list for the whole repository in one message; no paging or
            // filtering is applied here.
            rspMessage.MarkerInfoList = mMarkerHandler.GetMarkerList(
                GetOrgId(),
                requestMsg.RepId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        uint GetOrgId()
        {
            // Resolved again for each request through the injected lookup, so every handler call
            // gets the organization of the call now in progress.
            return mGetOrganizationId.Get(CmCallContext.Current.GetOrganization());
        }

        readonly MethodRange mMethodRange;
        readonly IServerMarkerHandler mMarkerHandler;
        readonly IGetOrganizationId mGetOrganizationId;
    }
}
