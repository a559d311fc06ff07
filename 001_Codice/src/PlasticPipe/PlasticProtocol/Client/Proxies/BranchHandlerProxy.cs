using System;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    public partial class BranchHandlerProxy :
        IBranchHandler,
        IPlasticProtocolProxy
    {
        /// <summary>
        /// Each call sends one request message and fills a fresh response message; the proxy keeps
        /// no state beyond the target server and the transport.
        /// </summary>
        public BranchHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        #region IBranchHandler

        BranchInfo IBranchHandler.CreateBranch(BranchInfo info)
        {
            CreateBranchMessage input = new CreateBranchMessage();
            input.BranchInfo = info;

            BranchInfoResponseMessage result = new BranchInfoResponseMessage();

            // InvokeMethod fills result in place, so the response object must exist before the
            // call and is read only after it returns.
            mInvokeMethod.Invoke(mServer, PlasticMethods.CreateBranch, input, result);

            return result.BranchInfo;
        }

        /// <summary>
        /// Variant that also carries a caller-supplied UTC tick count, sent as its own method so
        /// the other overload's message shape stays unchanged.
        /// </summary>
        BranchInfo IBranchHandler.CreateBranch(BranchInfo info, ulong utcTimeTicks)
        {
            CreateBranchWithUtcTimeTicksMessage input = new CreateBranchWithUtcTimeTicksMessage();
            input.BranchInfo = info;
            input.UtcTimeTicks = utcTimeTicks;

            BranchInfoResponseMessage result = new BranchInfoResponseMessage();

            // Must use CreateBranchWithUtcTicks, not CreateBranch: the method id decides how the
            // server reads the message.
            mInvokeMethod.Invoke(mServer, PlasticMethods.CreateBranchWithUtcTicks, input, result);

            return result.BranchInfo;
        }

        /// <summary>
        /// No value comes back; a failure can surface only through whatever InvokeMethod raises.
        /// </summary>
        void IBranchHandler.DeleteBranch(
            long repId,
            long branchId)
        {
            DeleteBranchMessage input = new DeleteBranchMessage();
            input.RepId = repId;
            input.BranchId = branchId;

            VoidMessage result = new VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.DeleteBranch, input, result);
        }

        void IBranchHandler.RenameBranch(
            long repId,
            long branchId,
            string newName)
        {
            RenameBranchMessage input = new RenameBranchMessage();
            input.RepId = repId;
            input.BranchId = branchId;
            input.NewName = newName;

            VoidMessage result = new VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.RenameBranch, input, result);
        }

        /// <summary>
        /// GUID lookup; the id and name overloads below each map to a different method id and
        /// message type.
        /// </summary>
        BranchInfo IBranchHandler.GetBranchInfo(
            long repId,
            Guid brGuid)
        {
            GetBranchInfoByGuidMessage input = new GetBranchInfoByGuidMessage();
            input.RepId = repId;
            input.GUID = brGuid;

            BranchInfoResponseMessage result = new BranchInfoResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetBranchInfoByGuid, input, result);

            return result.BranchInfo;
        }

        BranchInfo IBranchHandler.GetBranchInfo(
            long repId,
            long branchId)
        {
            GetBranchInfoByIdMessage input = new GetBranchInfoByIdMessage();
            input.RepId = repId;
            input.BranchId = branchId;

            BranchInfoResponseMessage result = new BranchInfoResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetBranchInfoById, input, result);

            return result.BranchInfo;
        }

        BranchInfo IBranchHandler.GetBranchInfoByName(
            long repId,
            string brName)
        {
            GetBranchInfoByNameMessage input = new GetBranchInfoByNameMessage();
            input.RepId = repId;
            input.BranchName = brName;

            BranchInfoResponseMessage result = new BranchInfoResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetBranchInfoByName, input, result);

            return result.BranchInfo;
        }

        /// <summary>
        /// Returns the array exactly as the response message holds it; no copy or null check is
        /// made here.
        /// </summary>
        BranchInfo[] IBranchHandler.GetBranchList(long repId)
        {
            GetBranchListMessage input = new GetBranchListMessage();
            input.RepId = repId;

            BranchInfoArrayResponseMessage result = new BranchInfoArrayResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetBranchList, input, result);

            return result.BranchInfoArray;
        }

        BranchInfo IBranchHandler.GetMainBranch(long repId)
        {
            GetMainBranchMessage input = new GetMainBranchMessage();
            input.RepId = repId;

            BranchInfoResponseMessage result = new BranchInfoResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetMainBranch, input, result);

            return result.BranchInfo;
        }

        /// <summary>
        /// Branch and changeset ids are passed through unchecked; any validation is left to the
        /// server.
        /// </summary>
        void IBranchHandler.UpdateBranchHead(
            long repId,
            long branchId,
            long changesetId)
        {
            UpdateBranchHeadMessage input = new UpdateBranchHeadMessage();
            input.RepId = repId;
            input.BranchId = branchId;
            input.ChangesetId = changesetId;

            VoidMessage result = new VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.UpdateBranchHead, input, result);
        }

        /// <summary>
        /// The answer travels as a BoolResponseMessage, so the result is whatever that message
        /// carried.
        /// </summary>
        bool IBranchHandler.IsBranchEmpty(
            long repId,
            long branchId)
        {
            IsBranchEmptyMessage input = new IsBranchEmptyMessage();
            input.RepId = repId;
            input.BranchId = branchId;

            BoolResponseMessage result = new BoolResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.IsBranchEmpty, input, result);

            return result.Response;
        }

        #endregion

        #region IPlasticProtocolProxy

        /// <summary>
        /// Exposes the same transport instance this proxy sends through, not a new one.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        #endregion

        PlasticServer mServer;
        IInvokeMethod mInvokeMethod;
    }
}
