/*
 * Turns each branch request into one call on IServerBranchHandler and wraps the result in a
 * response message. ProcessMessage switches on the method id and hands the reader to one private
 * method per id. That method reads the full request message, calls Notify on the finished
 * callback, then calls the handler with the organization id from GetOrgId plus the transaction,
 * user and machine name from CmCallContext.Current. The stub's own state is the handler, the
 * organization resolver and the method range, all fixed in the constructor, so nothing carries
 * over from one request to the next.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    /// <summary>
    /// Decodes branch requests and calls IServerBranchHandler within the caller's transaction;
    /// creations carry the caller's author.
    /// </summary>
    internal class BranchHandlerStub : IStub
    {
        internal BranchHandlerStub(IServerBranchHandler handler,
            IGetOrganizationId getOrganizationId)
        {
            mBranchHandler = handler;
            mGetOrganizationId = getOrganizationId;
            // CreateBranch and UnhideBranches are the first and last cases of the switch in
            // ProcessMessage, and these are the bounds Handles checks through mMethodRange.
            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.CreateBranch;
            mMethodRange.End = PlasticMethods.UnhideBranches;
        }

        /// <summary>
        /// Answers from mMethodRange alone, not from the cases in ProcessMessage, so adding a
        /// branch method means keeping the range bounds and the switch in step.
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
            // The id alone decides which request type is read from reader; nothing else in the
            // stream is checked here before that message's Deserialize runs.
            switch (method)
            {
                case PlasticMethods.CreateBranch:
                    return CreateBranch(reader, finished);

                case PlasticMethods.CreateBranchWithUtcTicks:
                    return CreateBranchWithUtcTicks(reader, finished);

                case PlasticMethods.CheckBranchExists:
                    return CheckBranchExists(reader, finished);

                case PlasticMethods.DeleteBranch:
                    return DeleteBranch(reader, finished);

                case PlasticMethods.RenameBranch:
                    return RenameBranch(reader, finished);

                case PlasticMethods.GetBranchInfoByGuid:
                    return GetBranchInfoByGuid(reader, finished);

                case PlasticMethods.GetBranchInfoById:
                    return GetBranchInfoById(reader, finished);

                case PlasticMethods.GetBranchInfos:
                    return GetBranchInfos(reader, finished);

                case PlasticMethods.GetBranchInfoByName:
                    return GetBranchInfoByName(reader, finished);

                case PlasticMethods.GetBranchList:
                    return GetBranchList(reader, finished);

                case PlasticMethods.GetMainBranch:
                    return GetMainBranch(reader, finished);

                case PlasticMethods.UpdateBranchHead:
                    return UpdateBranchHead(reader, finished);

                case PlasticMethods.IsBranchEmpty:
                    return IsBranchEmpty(reader, finished);

                case PlasticMethods.HideBranches:
                    return HideBranches(reader, finished);

                case PlasticMethods.UnhideBranches:
                    return UnhideBranches(reader, finished);

                default:
                    return null;
            }
        }

        /// <summary>
        /// Uses the handler's CreateBranch overload without a time value; the BranchInfo the
        /// handler returns, not the one received, is what goes back to the client.
        /// </summary>
        INetworkMessage CreateBranch(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CreateBranchMessage requestMsg = new CreateBranchMessage();
            requestMsg.Deserialize(reader);
            // Notify follows Deserialize in every method here, so the callback fires only once the
            // whole request has been read and before any handler work starts.
            finished.Notify();

            BranchInfoResponseMessage rspMessage = new BranchInfoResponseMessage();
            rspMessage.BranchInfo = mBranchHandler.CreateBranch(
                GetOrgId(),
                requestMsg.BranchInfo,
                CmCallContext.Current.GetAuthor(),
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            // The response object is created before the handler call, so if the handler throws it
            // is dropped and the exception propagates to ProcessMessage's caller.
            return rspMessage;
        }

        /// <summary>
        /// Same as CreateBranch but forwards the request's UtcTimeTicks to the handler as an extra
        /// argument after the BranchInfo.
        /// </summary>
        INetworkMessage CreateBranchWithUtcTicks(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CreateBranchWithUtcTimeTicksMessage requestMsg = new CreateBranchWithUtcTimeTicksMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            BranchInfoResponseMessage rspMessage = new BranchInfoResponseMessage();
            rspMessage.BranchInfo = mBranchHandler.CreateBranch(
                GetOrgId(),
                requestMsg.BranchInfo,
                requestMsg.UtcTimeTicks,
                CmCallContext.Current.GetAuthor(),
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// Sends the whole BranchInfo from the request rather than a repository and branch id, and
        /// returns the handler's answer as a BoolResponseMessage.
        /// </summary>
        INetworkMessage CheckBranchExists(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CheckBranchExistsMessage requestMsg = new CheckBranchExistsMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            BoolResponseMessage rspMessage = new BoolResponseMessage();
            rspMessage.Response = mBranchHandler.CheckBranchExists(
                GetOrgId(),
                requestMsg.BranchInfo,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// The request's Options go to the handler unchanged; the reply is an empty VoidMessage,
        /// sent only if the handler returns without throwing, since an exception leaves
        /// ProcessMessage before the VoidMessage is built.
        /// </summary>
        INetworkMessage DeleteBranch(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            DeleteBranchMessage requestMsg = new DeleteBranchMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            mBranchHandler.DeleteBranch(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.BranchId,
                requestMsg.Options,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Passes repository id, branch id and NewName; as with the other void methods, success is
        /// signalled only by the empty reply.
        /// </summary>
        INetworkMessage RenameBranch(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            RenameBranchMessage requestMsg = new RenameBranchMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            mBranchHandler.RenameBranch(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.BranchId,
                requestMsg.NewName,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Both id lookups call GetBranchInfo; the compiler picks the overload from the type of the
        /// second argument, the request's GUID here and BranchId in GetBranchInfoById.
        /// </summary>
        INetworkMessage GetBranchInfoByGuid(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetBranchInfoByGuidMessage requestMsg = new GetBranchInfoByGuidMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            BranchInfoResponseMessage rspMessage = new BranchInfoResponseMessage();
            rspMessage.BranchInfo = mBranchHandler.GetBranchInfo(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.GUID,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// Lookup by numeric branch id within RepId, answered with the same
        /// BranchInfoResponseMessage as the GUID lookup.
        /// </summary>
        INetworkMessage GetBranchInfoById(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetBranchInfoByIdMessage requestMsg = new GetBranchInfoByIdMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            BranchInfoResponseMessage rspMessage = new BranchInfoResponseMessage();
            rspMessage.BranchInfo = mBranchHandler.GetBranchInfo(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.BranchId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// Takes the list of BranchIds from the request and returns the handler's result in a list
        /// response, unlike GetBranchList, which takes only RepId and returns an array response.
        /// </summary>
        INetworkMessage GetBranchInfos(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetBranchInfosMessage requestMsg = new GetBranchInfosMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            BranchInfoListResponseMessage rspMessage = new BranchInfoListResponseMessage();
            rspMessage.BranchInfoList = mBranchHandler.GetBranchInfos(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.BranchIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// Looks up by BranchName within RepId; whatever BranchInfo the handler gives for the name
        /// is returned as is.
        /// </summary>
        INetworkMessage GetBranchInfoByName(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetBranchInfoByNameMessage requestMsg = new GetBranchInfoByNameMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            BranchInfoResponseMessage rspMessage = new BranchInfoResponseMessage();
            rspMessage.BranchInfo = mBranchHandler.GetBranchInfoByName(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.BranchName,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// Needs only the repository id; the handler's result is placed in BranchInfoArray
        /// unchanged.
        /// </summary>
        INetworkMessage GetBranchList(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetBranchListMessage requestMsg = new GetBranchListMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            BranchInfoArrayResponseMessage rspMessage = new BranchInfoArrayResponseMessage();
            rspMessage.BranchInfoArray = mBranchHandler.GetBranchList(
                GetOrgId(),
                requestMsg.RepId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// Resolves the main branch of RepId; the request carries no branch id.
        /// </summary>
        INetworkMessage GetMainBranch(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetMainBranchMessage requestMsg = new GetMainBranchMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            BranchInfoResponseMessage rspMessage = new BranchInfoResponseMessage();
            rspMessage.BranchInfo = mBranchHandler.GetMainBranch(
                GetOrgId(),
                requestMsg.RepId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// Forwards RepId, BranchId and ChangesetId to UpdateBranchHead and answers with an empty
        /// reply once it returns.
        /// </summary>
        INetworkMessage UpdateBranchHead(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            UpdateBranchHeadMessage requestMsg = new UpdateBranchHeadMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            mBranchHandler.UpdateBranchHead(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.BranchId,
                requestMsg.ChangesetId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Returns the handler's verdict for one branch of RepId in a BoolResponseMessage.
        /// </summary>
        INetworkMessage IsBranchEmpty(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            IsBranchEmptyMessage requestMsg = new IsBranchEmptyMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            BoolResponseMessage rspMessage = new BoolResponseMessage();
            rspMessage.Response = mBranchHandler.IsBranchEmpty(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.BranchId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// HideBranches and UnhideBranches read the same fields, RepId and a list of BranchIds, and
        /// differ only in the handler method they call.
        /// </summary>
        INetworkMessage HideBranches(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            HideBranchesMessage requestMsg = new HideBranchesMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            mBranchHandler.HideBranches(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.BranchIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Mirror of HideBranches: the same ids go to UnhideBranches and the reply is again a
        /// VoidMessage.
        /// </summary>
        INetworkMessage UnhideBranches(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            UnhideBranchesMessage requestMsg = new UnhideBranchesMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            mBranchHandler.UnhideBranches(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.BranchIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Looks up the caller's organization through mGetOrganizationId on every request; as the
        /// first argument of each handler call it is evaluated before the CmCallContext.Current
        /// values that follow it.
        /// </summary>
        uint GetOrgId()
        {
            return mGetOrganizationId.Get(CmCallContext.Current.GetOrganization());
        }

        /// <summary>
        /// All three fields are set once in the constructor; per-request data lives only in locals
        /// and CmCallContext.Current.
        /// </summary>
        readonly MethodRange mMethodRange;
        readonly IServerBranchHandler mBranchHandler;
        readonly IGetOrganizationId mGetOrganizationId;
    }
}
