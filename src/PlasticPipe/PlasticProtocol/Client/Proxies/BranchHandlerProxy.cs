/*
 * Forwards every IBranchHandler operation to a remote server as one message exchange. Each method
 * fills a request message with its arguments and creates an empty response message of the type the
 * operation returns. It hands both to the IInvokeMethod along with the target PlasticServer and a
 * PlasticMethods identifier, then reads the result from the response. The proxy keeps no state
 * beyond the server and invoker given to its constructor, so the order of calls doesn't matter to
 * this class. Arguments go into the request unchanged, with no checks on this side.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Client side of IBranchHandler: each call is one request and response with the server.
    /// </summary>
    public class BranchHandlerProxy : IBranchHandler, IPlasticProtocolProxy
    {
        /// <summary>
        /// Both values are stored without null checks and can't be replaced later because the
        /// fields are readonly, so every call on this proxy goes to the same server through the
        /// same invoker.
        /// </summary>
        public BranchHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        /// <summary>
        /// Interface members are implemented explicitly, so they can be reached only through an
        /// IBranchHandler reference, not through a variable typed as BranchHandlerProxy.
        /// </summary>
        bool IBranchHandler.CheckBranchExists(BranchInfo info)
        {
            CheckBranchExistsMessage request = new CheckBranchExistsMessage();
            request.BranchInfo = info;

            // The response starts empty and is passed to Invoke alongside the request; its
            // Response field is read only after Invoke returns, so the result is whatever the
            // exchange left there.
            BoolResponseMessage response = new BoolResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CheckBranchExists, request, response);

            return response.Response;
        }

        BranchInfo IBranchHandler.CreateBranch(BranchInfo info)
        {
            CreateBranchMessage request = new CreateBranchMessage();
            request.BranchInfo = info;

            BranchInfoResponseMessage response = new BranchInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CreateBranch, request, response);

            return response.BranchInfo;
        }

        /// <summary>
        /// This overload sends its own message type and the CreateBranchWithUtcTicks method id
        /// rather than CreateBranch, carrying the caller's tick count next to the branch info; both
        /// overloads read the result from the same response type.
        /// </summary>
        BranchInfo IBranchHandler.CreateBranch(BranchInfo info, ulong utcTimeTicks)
        {
            CreateBranchWithUtcTimeTicksMessage request = new CreateBranchWithUtcTimeTicksMessage();
            request.BranchInfo = info;
            request.UtcTimeTicks = utcTimeTicks;

            BranchInfoResponseMessage response = new BranchInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CreateBranchWithUtcTicks, request, response);

            return response.BranchInfo;
        }

        void IBranchHandler.DeleteBranch(RepId repId, long branchId, DeleteBranchOptions options)
        {
            DeleteBranchMessage request = new DeleteBranchMessage();
            request.RepId = repId;
            request.BranchId = branchId;
            request.Options = options;

            // Void operations still pass a VoidMessage as the response, so every call keeps the
            // same four-argument shape; nothing is read from it afterwards.
            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.DeleteBranch, request, response);
        }

        /// <summary>
        /// The Guid and long-id overloads of GetBranchInfo differ only in the message type and
        /// method id they send; both return BranchInfo from a BranchInfoResponseMessage.
        /// </summary>
        BranchInfo IBranchHandler.GetBranchInfo(RepId repId, Guid brGuid)
        {
            GetBranchInfoByGuidMessage request = new GetBranchInfoByGuidMessage();
            request.RepId = repId;
            request.GUID = brGuid;

            BranchInfoResponseMessage response = new BranchInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetBranchInfoByGuid, request, response);

            return response.BranchInfo;
        }

        BranchInfo IBranchHandler.GetBranchInfo(RepId repId, long branchId)
        {
            GetBranchInfoByIdMessage request = new GetBranchInfoByIdMessage();
            request.RepId = repId;
            request.BranchId = branchId;

            BranchInfoResponseMessage response = new BranchInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetBranchInfoById, request, response);

            return response.BranchInfo;
        }

        BranchInfo IBranchHandler.GetBranchInfoByName(RepId repId, string brName)
        {
            GetBranchInfoByNameMessage request = new GetBranchInfoByNameMessage();
            request.RepId = repId;
            request.BranchName = brName;

            BranchInfoResponseMessage response = new BranchInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetBranchInfoByName, request, response);

            return response.BranchInfo;
        }

        /// <summary>
        /// The requested ids go out as a list and the answer comes back as a list, while
        /// GetBranchList below returns an array through a separate response type.
        /// </summary>
        List<BranchInfo> IBranchHandler.GetBranchInfos(RepId repId, List<long> branchIds)
        {
            GetBranchInfosMessage request = new GetBranchInfosMessage();
            request.RepId = repId;
            request.BranchIds = branchIds;

            BranchInfoListResponseMessage response = new BranchInfoListResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetBranchInfos, request, response);

            return response.BranchInfoList;
        }

        BranchInfo[] IBranchHandler.GetBranchList(RepId repId)
        {
            GetBranchListMessage request = new GetBranchListMessage();
            request.RepId = repId;

            BranchInfoArrayResponseMessage response = new BranchInfoArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetBranchList, request, response);

            return response.BranchInfoArray;
        }

        BranchInfo IBranchHandler.GetMainBranch(RepId repId)
        {
            GetMainBranchMessage request = new GetMainBranchMessage();
            request.RepId = repId;

            BranchInfoResponseMessage response = new BranchInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetMainBranch, request, response);

            return response.BranchInfo;
        }

        bool IBranchHandler.IsBranchEmpty(RepId repId, long branchId)
        {
            IsBranchEmptyMessage request = new IsBranchEmptyMessage();
            request.RepId = repId;
            request.BranchId = branchId;

            BoolResponseMessage response = new BoolResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.IsBranchEmpty, request, response);

            return response.Response;
        }

        void IBranchHandler.RenameBranch(RepId repId, long branchId, string newName)
        {
            RenameBranchMessage request = new RenameBranchMessage();
            request.RepId = repId;
            request.BranchId = branchId;
            request.NewName = newName;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.RenameBranch, request, response);
        }

        /// <summary>
        /// Only the three ids are sent; no check here ties the changeset to the branch.
        /// </summary>
        void IBranchHandler.UpdateBranchHead(RepId repId, long branchId, long changesetId)
        {
            UpdateBranchHeadMessage request = new UpdateBranchHeadMessage();
            request.RepId = repId;
            request.BranchId = branchId;
            request.ChangesetId = changesetId;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.UpdateBranchHead, request, response);
        }

        /// <summary>
        /// HideBranches and UnhideBranches send the same fields and differ only in message type and
        /// method id.
        /// </summary>
        void IBranchHandler.HideBranches(RepId repId, List<long> branchIds)
        {
            HideBranchesMessage request = new HideBranchesMessage();
            request.RepId = repId;
            request.BranchIds = branchIds;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.HideBranches, request, response);
        }

        void IBranchHandler.UnhideBranches(RepId repId, List<long> branchIds)
        {
            UnhideBranchesMessage request = new UnhideBranchesMessage();
            request.RepId = repId;
            request.BranchIds = branchIds;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.UnhideBranches, request, response);
        }

        /// <summary>
        /// Returns the same invoker passed to the constructor, so code that holds the proxy only as
        /// IPlasticProtocolProxy can reuse it.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        readonly PlasticServer mServer;
        readonly IInvokeMethod mInvokeMethod;
    }
}
