/*
 * Adapts the lock operations of ILockHandler to an IServerLockHandler by adding the caller's
 * context to each call. Every method resolves the organization id from the configured
 * organizations and the organization name in CmCallContext.Current. It then forwards its own
 * arguments, followed by the current transaction, user and machine name. The context is read at
 * the moment of each call rather than captured at construction, so one adapter instance serves
 * calls made under different contexts. Results and exceptions from the server handler pass through
 * unchanged.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Codice.CM.Server.ExternalHandlerAdapters
{
    // ReSharper disable once ClassNeverInstantiated.Global
    // This class wraps the IServerLockHandler invocations with all the needed infos from
    // the context. We use internal, so the whole app is accesible.
    internal class LockHandlerServerAdapter : ILockHandler
    {
        /// <summary>
        /// This is an explicit implementation, reachable only through an ILockHandler reference.
        /// The organization lookup runs before the context getters because C# evaluates arguments
        /// left to right.
        /// </summary>
        void ILockHandler.UnLock(LockItem[] locks)
        {
            mServerLockHandler.UnLock(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                locks,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        List<LockInfo> ILockHandler.ListAllLocks(ListLockOptions options)
        {
            return mServerLockHandler.ListAllLocks(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                options,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        List<LockInfo> ILockHandler.ListLocks(RepId repId, long workingBranchId, ListLockOptions options)
        {
            return mServerLockHandler.ListLocks(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId,
                workingBranchId,
                options,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        internal LockHandlerServerAdapter(IServerLockHandler serverLockHandler)
        {
            mServerLockHandler = serverLockHandler;
        }

        /// <summary>
        /// This is the only state the adapter holds. It is set once in the constructor, and every
        /// method dereferences it without a check.
        /// </summary>
        readonly IServerLockHandler mServerLockHandler;
    }
}
