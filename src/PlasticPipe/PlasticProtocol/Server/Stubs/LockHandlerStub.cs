/*
 * Answers lock requests on the server. It has two cases: Unlock and ListLocks. Each case reads the
 * full request, reports that reading is done, and then calls IServerLockHandler. The call carries
 * the resolved organization id and the current call context's transaction, user and machine name.
 * ListLocks also caps the response layout version at what the sender accepts, and it chooses
 * between a listing of one repository and a listing of all of them.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    /// <summary>
    /// Decodes lock requests and calls IServerLockHandler within the caller's transaction.
    /// </summary>
    internal class LockHandlerStub : IStub
    {
        internal LockHandlerStub(IServerLockHandler handler,
            IGetOrganizationId getOrganizationId)
        {
            mLockHandler = handler;
            mGetOrganizationId = getOrganizationId;
            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.Unlock;
            mMethodRange.End = PlasticMethods.ListLocks;
        }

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
            switch (method)
            {
                case PlasticMethods.Unlock:
                    return Unlock(reader, finished);

                case PlasticMethods.ListLocks:
                    return ListLocks(reader, finished);

                default:
                    return null;
            }
        }

        INetworkMessage Unlock(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            UnlockMessage requestMsg = new UnlockMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            // All locks named in the request go to the handler in a single call; the reply is an
            // empty VoidMessage, so failure reaches the client only as an exception.
            mLockHandler.UnLock(
                GetOrgId(),
                requestMsg.Locks,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// A request without a repository (version 0) lists the locks of every repository. A
        /// sender that states no maximum response version (0) gets the newest layout.
        /// </summary>
        INetworkMessage ListLocks(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ListLocksMessage requestMsg = new ListLocksMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            LocksListResponseMessage rspMessage = new LocksListResponseMessage();

            // A response with a default version of, say, 3 is lowered to 2 for a request that asks
            // for at most 2, but stays at 3 for a request that says 0 or 5, so the version is
            // never raised above its default.
            if (requestMsg.MaxResponseVersion > 0 &&
                requestMsg.MaxResponseVersion < rspMessage.Version)
                rspMessage.Version = requestMsg.MaxResponseVersion;

            // The version is capped before the branch, so both listings are sent in the same
            // layout.
            if (RepId.Invalid.Equals(requestMsg.RepId))
            {
                // ListAllLocks takes no working branch, so the request's WorkingBranchId is
                // ignored on this path; Options is still passed on.
                rspMessage.Locks = mLockHandler.ListAllLocks(
                    GetOrgId(),
                    requestMsg.Options,
                    CmCallContext.Current.GetCurrentTransaction(),
                    CmCallContext.Current.GetUser(),
                    CmCallContext.Current.GetMachineName());
                return rspMessage;
            }

            // For a specific repository the working branch is passed along with the options, and
            // the handler decides how it narrows the result.
            rspMessage.Locks = mLockHandler.ListLocks(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.WorkingBranchId,
                requestMsg.Options,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        uint GetOrgId()
        {
            // Evaluated per call, so the organization comes from the request's context rather than
            // from the constructor.
            return mGetOrganizationId.Get(CmCallContext.Current.GetOrganization());
        }

        readonly MethodRange mMethodRange;
        readonly IServerLockHandler mLockHandler;
        readonly IGetOrganizationId mGetOrganizationId;
    }
}
