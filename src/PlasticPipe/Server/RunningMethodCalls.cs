/*
 * Tracks the method calls in progress by request id, and separately which call each thread is
 * serving. Start creates and stores a call and End removes it. The Register and Unregister pair
 * binds a call to the current thread and sets the RequestId logging property for that thread. All
 * maps are guarded by one lock, and the Get methods return new lists so callers can walk them
 * without holding it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

using PlasticPipe.PlasticProtocol.Messages;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace PlasticPipe.Server
{
    /// <summary>
    /// This is a global list of all currently running method calls in this server.
    /// This class is thread safe. Every PlasticMethodCall instance is thread safe,
    /// because a method call is a logical operation that generally has nothing
    /// to do with threads. But in some cases we don't know what the thread is
    /// and we need a way to store / retrieve the current method call being processed
    /// in some thread. This class is prepared to do that: RegisterMethodCallOnCurrentThread
    /// and UnregisterMethodCallFromCurrentThread.
    /// </summary>
    internal class RunningMethodCalls
    {
        /// <summary>
        /// Stamps the call with DateTime.UtcNow as its start and stores it under its RequestId,
        /// replacing any entry already under that id.
        /// </summary>
        internal PlasticMethodCall Start(
            string protocol,
            PlasticMethods methodName,
            string clientAddress,
            IPAddress clientIp,
            short clientBuildNumber,
            bool bIsMethodRetry,
            bool bLocalOnlyServer,
            bool bIsWebUICall
        )
        {
            PlasticMethodCall result = new PlasticMethodCall(
                protocol, methodName, clientAddress, clientIp, clientBuildNumber,
                bIsMethodRetry, bLocalOnlyServer, bIsWebUICall, DateTime.UtcNow
            );

            lock (mSyncLock)
            {
                mRunningMethodByRequestId[result.RequestId] = result;
            }

            return result;
        }

        /// <summary>
        /// Returns false when the call is not in the map, for example when End runs twice for the
        /// same call.
        /// </summary>
        internal bool End(PlasticMethodCall methodCall)
        {
            lock (mSyncLock)
            {
                return mRunningMethodByRequestId.Remove(methodCall.RequestId);
            }
        }

        internal void RegisterMethodCallOnCurrentThread(PlasticMethodCall methodCall)
        {
            // A null call is ignored, which leaves any earlier registration on this thread and the
            // logging property as they were.
            if (methodCall == null)
                return;

            int threadId = GetCurrentThreadId();

            LogManager.SetThreadContextProperty("RequestId", methodCall.RequestId.ToString());

            lock (mSyncLock)
            {
                // One entry per thread id; registering again on the same thread replaces the
                // previous call.
                mRegisteredRunningMethodByThreadId[threadId] = methodCall;
            }
        }

        internal bool TryGetMethodCallRegisteredOnCurrentThread(out PlasticMethodCall methodCall)
        {
            int threadId = GetCurrentThreadId();

            lock (mSyncLock)
            {
                return mRegisteredRunningMethodByThreadId.TryGetValue(threadId, out methodCall);
            }
        }

        internal void UnregisterMethodCallFromCurrentThread()
        {
            int threadId = GetCurrentThreadId();

            // Clears the logging property even when nothing was registered; removing a missing
            // thread id does nothing.
            LogManager.SetThreadContextProperty("RequestId", string.Empty);

            lock (mSyncLock)
            {
                mRegisteredRunningMethodByThreadId.Remove(threadId);
            }
        }
        internal List<PlasticMethodCall> GetRunningMethodCalls()
        {
            lock (mSyncLock)
            {
                // Copies the values, so later Start or End calls do not change the returned list.
                return new List<PlasticMethodCall>(mRunningMethodByRequestId.Values);
            }
        }

        /// <summary>
        /// Returns only calls whose OrganizationId equals orgId; an empty list means none are
        /// running.
        /// </summary>
        internal List<PlasticMethodCall> GetRunningMethodCallsForOrganization(uint orgId)
        {
            List<PlasticMethodCall> result = new List<PlasticMethodCall>();

            lock (mSyncLock)
            {
                foreach (PlasticMethodCall methodCall in mRunningMethodByRequestId.Values)
                {
                    if (methodCall.OrganizationId.Equals(orgId))
                        result.Add(methodCall);
                }
            }

            return result;
        }

        /// <summary>
        /// Filters on organization first and then on repository, so a matching RepId under another
        /// organization is left out.
        /// </summary>
        internal List<PlasticMethodCall> GetRunningMethodCallsForRepository(
            uint orgId, RepId repId)
        {
            List<PlasticMethodCall> result = new List<PlasticMethodCall>();

            lock (mSyncLock)
            {
                foreach (PlasticMethodCall methodCall in mRunningMethodByRequestId.Values)
                {
                    if (methodCall.OrganizationId != orgId)
                        continue;

                    if (methodCall.RepId.Equals(repId))
                        result.Add(methodCall);
                }
            }

            return result;
        }

        static int GetCurrentThreadId()
        {
            return Thread.CurrentThread.ManagedThreadId;
        }

        readonly object mSyncLock = new object();

        readonly Dictionary<long, PlasticMethodCall> mRunningMethodByRequestId =
            new Dictionary<long, PlasticMethodCall>();

        readonly Dictionary<int, PlasticMethodCall> mRegisteredRunningMethodByThreadId =
            new Dictionary<int, PlasticMethodCall>();
    }
}
