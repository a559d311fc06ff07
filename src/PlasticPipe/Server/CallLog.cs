/*
 * Tracks every server method call from start to end and logs it. Each Start method registers a
 * PlasticMethodCall in one shared RunningMethodCalls set and tags it with a protocol, a method
 * kind, a client address and usually a description. EndMethod removes the call, feeds the
 * telemetry hook, writes one line to the "ChannelCall" log, adds the call to MonitorStats and
 * reports its traffic to an optional byte logger. Per-thread registration lets deeper code find
 * the current call, and the query methods expose running calls and monitor snapshots. All state
 * lives in a lazily created singleton, except MonitorStats, which is static.
 */
using System;
using System.Collections.Generic;
using System.Net;

using Codice.CM.Common;
using Codice.LogWrapper;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.Server
{
    public class CallLog
    {
        /// <summary>
        /// Receives per-call traffic totals from EndMethod. It is called only for calls that have
        /// an organization and are not internal, and it gets an empty user name when the call
        /// wasn't authenticated.
        /// </summary>
        public interface ITransferredBytesLogger
        {
            void Log(
                string organization,
                IPAddress clientIp,
                string user,
                RepId repId,
                ulong receivedBytes,
                ulong sentBytes);
        };

        /// <summary>
        /// Telemetry signature that EndMethod invokes with the same figures it logs, just before it
        /// writes the log line.
        /// </summary>
        public delegate void EndMethodCall(
            PlasticMethodCall methodCall,
            long conn,
            long recvBytes,
            long recvTime,
            long sentBytes,
            long sendTime,
            long processMessageTime,
            long queuedTime);

        /// <summary>
        /// Used when a connection is accepted before its request names a method. The call starts as
        /// InternalUnknownYet with build number -1, and it is logged as "Unknown" unless its name
        /// is changed later, for example through Complete or UpdateMethod.
        /// </summary>
        public static PlasticMethodCall StartMethodNoNameYet(
            string protocol,
            string clientAddress,
            IPAddress clientIp,
            bool bLocalOnlyServer,
            bool bIsWebUICall,
            PlasticMethodCall.Status status)
        {
            PlasticMethodCall methodCall = Get().mRunningMethods.Start(
                protocol,
                PlasticMethods.InternalUnknownYet,
                clientAddress,
                clientIp,
                -1,
                false,
                bLocalOnlyServer,
                bIsWebUICall);

            // The status is set here because a new PlasticMethodCall otherwise starts in
            // Status.Run.
            methodCall.SetStatus(status);
            return methodCall;
        }

        public static PlasticMethodCall StartReplicationMethod(
            string description,
            string clientAddress,
            short clientBuildNumber,
            bool bIsMethodRetry,
            bool bLocalOnlyServer)
        {
            // If clientAddress is not a valid IP, TryParse leaves clientIp null and the call is
            // still started.
            IPAddress.TryParse(clientAddress, out IPAddress clientIp);

            PlasticMethodCall methodCall = Get().mRunningMethods.Start(
                PlasticMethodCall.Protocols.REPLICATOR_DAEMON,
                PlasticMethods.Internal,
                clientAddress,
                clientIp,
                clientBuildNumber,
                bIsMethodRetry,
                bLocalOnlyServer,
                false);

            methodCall.SetDescriptionForInternalMethod(description);
            return methodCall;
        }

        public static PlasticMethodCall StartWebUiReadOnlyMethod(
            string methodName, string clientAddress, IPAddress clientIp)
        {
            PlasticMethodCall methodCall = Get().mRunningMethods.Start(
                PlasticMethodCall.Protocols.WEB,
                PlasticMethods.InternalReadOnly,
                clientAddress,
                clientIp,
                (short)0,
                false,
                false,
                true);

            // GetNameFromMethodCall returns this description, so a method named "getRepos" is
            // logged as "webui-getRepos".
            methodCall.SetDescriptionForInternalMethod("webui-" + methodName);
            return methodCall;
        }

        public static PlasticMethodCall StartDevOpsReadonlyMethod()
        {
            PlasticMethodCall methodCall = Get().mRunningMethods.Start(
                PlasticMethodCall.Protocols.DEVOPS,
                PlasticMethods.InternalReadOnly,
                "127.0.0.1",
                IPAddress.Loopback,
                (short)0,
                false,
                false,
                false);

            methodCall.SetDescriptionForInternalMethod("DevOps-Readonly");
            return methodCall;
        }

        public static PlasticMethodCall StartDevOpsMethod()
        {
            PlasticMethodCall methodCall = Get().mRunningMethods.Start(
                PlasticMethodCall.Protocols.DEVOPS,
                PlasticMethods.Internal,
                "127.0.0.1",
                IPAddress.Loopback,
                (short)0,
                false,
                false,
                false);

            methodCall.SetDescriptionForInternalMethod("DevOps");
            return methodCall;
        }

        public static PlasticMethodCall StartJobMethod()
        {
            PlasticMethodCall methodCall = Get().mRunningMethods.Start(
                PlasticMethodCall.Protocols.JOB,
                PlasticMethods.Internal,
                "127.0.0.1",
                IPAddress.Loopback,
                (short)0,
                false,
                false,
                true);

            methodCall.SetDescriptionForInternalMethod("Job");
            return methodCall;
        }

        /// <summary>
        /// Internal calls use the local protocol and the loopback address. SetAsInternalCall flags
        /// them, and EndMethod then skips them in the transferred-bytes logger.
        /// </summary>
        public static PlasticMethodCall StartInternalMethod(string methodName)
        {
            PlasticMethodCall methodCall = Get().mRunningMethods.Start(
                PlasticMethodCall.Protocols.LOCAL,
                PlasticMethods.Internal,
                "127.0.0.1",
                IPAddress.Loopback,
                (short)0,
                false,
                false,
                true);
            methodCall.SetDescriptionForInternalMethod("internal-" + methodName);
            methodCall.SetAsInternalCall();
            return methodCall;
        }

        public static PlasticMethodCall StartGitServerMethod(string clientAddress, bool bIsHttp)
        {
            PlasticMethodCall methodCall = Get().mRunningMethods.Start(
                bIsHttp ? PlasticMethodCall.Protocols.GIT_HTTP : PlasticMethodCall.Protocols.GIT,
                PlasticMethods.Internal,
                clientAddress,
                IPAddress.Loopback,
                (short)0,
                false,
                false,
                false);

            methodCall.SetDescriptionForInternalMethod("GitServer");
            return methodCall;
        }

        /// <summary>
        /// Closes a call started by one of the Start methods. A null call returns at once. When
        /// RunningMethodCalls.End returns false, nothing is logged, counted or reported for the
        /// call.
        /// </summary>
        public static void EndMethod(
            PlasticMethodCall methodCall,
            long conn,
            long recvBytes,
            long recvTime,
            long sentBytes,
            long sendTime,
            long processMessageTime,
            long queuedTime)
        {
            if (methodCall == null)
                return;

            if (!Get().mRunningMethods.End(methodCall))
                return;

            // Resolves the printable name. For example, a retried Internal call described as
            // "DevOps" is logged as "retry-DevOps".
            string methodName = GetNameFromMethodCall(methodCall);

            if (methodCall.IsMethodRetry)
                methodName = "retry-" + methodName;

            // With organization "org1" and user "user1" the log shows "org1:user1"; with no
            // organization it shows just "user1".
            string organizationAndUser = methodCall.UserName;

            if (!string.IsNullOrEmpty(methodCall.Organization))
                organizationAndUser = methodCall.Organization + ":" + organizationAndUser;

            if (Get().mEndMethodCallTelemetry != null)
                Get().mEndMethodCallTelemetry(
                    methodCall, conn, recvBytes, recvTime, sentBytes, sendTime, processMessageTime, queuedTime);

            // Writes one fixed-width line per call. It holds the connection id, protocol, SSL
            // protocol or "none", byte counts and times, request id, the call's per-phase times,
            // client address, repository id (blank when Invalid), organization and user, and then
            // the method name.
            Get().mCallLog.InfoFormat(
                "conn: {0,5} protocol:{1, -12} sec:{2,-6} recb:{3,8}|rect:{4,4}|sentb:{5, 8}" +
                "|sendt:{6, 4}|queuedt:{7,8}|prt:{8,8}|rq:{9,5}|dest:{10,4}|mt:{11,8}|sert:{12,4}" +
                "|zip:{13,4}|{14,16}|repid:{15}|user:{16}|{17}",
                conn, methodCall.Protocol,
                methodCall.IsSslCall ? methodCall.SslProtocol.ToString() : "none",
                recvBytes, recvTime, sentBytes, sendTime, queuedTime,
                processMessageTime, methodCall.RequestId,
                methodCall.DeserializationTime, methodCall.MethodProcessTime,
                methodCall.SerializationTime, methodCall.CompressTime,
                methodCall.ClientAddress,
                methodCall.RepId.Equals(RepId.Invalid) ? string.Empty : methodCall.RepId.ToString(),
                organizationAndUser,
                methodName);

            // Monitor stats receive the process time and the combined network time (receive plus
            // send), both narrowed to int and stamped with the current UTC time.
            mMonitorStats.Add(
                methodCall, (int)processMessageTime,
                (int)(recvTime + sendTime), DateTime.UtcNow);

            // Traffic is accounted per organization, so calls without one, and internal calls,
            // stop here.
            if (string.IsNullOrEmpty(methodCall.Organization) || methodCall.IsInternalCall)
                return;

            if (Get().mTransferredBytesLogger == null)
                return;

            Get().mTransferredBytesLogger.Log(
                methodCall.Organization,
                methodCall.ClientIp,
                methodCall.IsAuthenticatedCall ? methodCall.UserName : string.Empty,
                methodCall.RepId,
                (ulong)recvBytes,
                (ulong)sentBytes);
        }

        /// <summary>
        /// Binds the call to the calling thread so later code on that thread can fetch it. Pair
        /// this with UnregisterMethodCallFromCurrentThread.
        /// </summary>
        public static void RegisterMethodCallOnCurrentThread(PlasticMethodCall methodCall)
        {
            Get().mRunningMethods.RegisterMethodCallOnCurrentThread(methodCall);
        }

        public static bool TryGetMethodCallRegisteredOnCurrentThread(out PlasticMethodCall methodCall)
        {
            return Get().mRunningMethods.TryGetMethodCallRegisteredOnCurrentThread(out methodCall);
        }

        /// <summary>
        /// Returns null on threads with no registered call, instead of a false result.
        /// </summary>
        public static PlasticMethodCall GetMethodCallRegisteredOnCurrentThread()
        {
            if (!TryGetMethodCallRegisteredOnCurrentThread(out PlasticMethodCall methodCall))
                return null;

            return methodCall;
        }

        public static void UnregisterMethodCallFromCurrentThread()
        {
            Get().mRunningMethods.UnregisterMethodCallFromCurrentThread();
        }

        public static List<PlasticMethodCall> GetRunningMethodCalls()
        {
            return Get().mRunningMethods.GetRunningMethodCalls();
        }

        public static List<PlasticMethodCall> GetRunningMethodCallsForOrganization(
            uint orgId)
        {
            return Get().mRunningMethods.GetRunningMethodCallsForOrganization(orgId);
        }

        public static List<PlasticMethodCall> GetRunningMethodCallsForRepository(
            uint orgId, RepId repId)
        {
            return Get().mRunningMethods.GetRunningMethodCallsForRepository(
                orgId, repId);
        }

        public static void RegisterTransferredBytesLogger(
            ITransferredBytesLogger logger)
        {
            Get().mTransferredBytesLogger = logger;
        }

        /// <summary>
        /// Combines the MonitorStats history with a snapshot of the calls still running at the
        /// current UTC time.
        /// </summary>
        public static MonitorStats.Data GetLastHourData()
        {
            return mMonitorStats.GetLastHourData(
                GetRunningMethodCalls(), DateTime.UtcNow);
        }

        public static MonitorStats.CurrentData GetLastMinuteData(DateTime utcNow)
        {
            return mMonitorStats.GetCurrentData(utcNow);
        }

        public static MonitorStats.MethodList GetLastMethodList(DateTime utcNow)
        {
            return mMonitorStats.GetMethodList(utcNow);
        }

        public static void RegisterMethodCallTelemetryClient(EndMethodCall endMethodCallTelemetry)
        {
            Get().mEndMethodCallTelemetry = endMethodCallTelemetry;
        }

        /// <summary>
        /// Internal kinds have no meaningful enum name, so the description set by their Start
        /// method is used. Every other value is looked up in the name cache that the constructor
        /// fills.
        /// </summary>
        public static string GetNameFromMethodCall(PlasticMethodCall methodCall)
        {
            switch (methodCall.Name)
            {
                case PlasticMethods.InternalUnknownYet:
                    return "Unknown";
                case PlasticMethods.Internal:
                case PlasticMethods.InternalReadOnly:
                    return methodCall.DescriptionForInternalMethod;
                default:
                    return Get().mMethodToString[methodCall.Name];
            }
        }

        public static string MethodNameToString(PlasticMethods method)
        {
            return Get().mMethodToString[method];
        }

        /// <summary>
        /// Copies organization and user from the call context. A null context or null credentials
        /// clear them, and the organization id is always set to 0.
        /// </summary>
        internal static void SetCallerInfo(
            PlasticMethodCall methodCall, ICmCallContextMessage cmCallContext)
        {
            if (cmCallContext == null)
            {
                methodCall.SetOrganization(null, 0);
                methodCall.SetCurrentUserFromSeid(null);
                return;
            }

            methodCall.SetOrganization(cmCallContext.Organization, 0);
            methodCall.SetCurrentUserFromSeid(
                cmCallContext.UserCredentials == null ? null : cmCallContext.UserCredentials.User);
        }

        readonly ILog mCallLog = LogManager.GetLogger("ChannelCall");
        /// <summary>
        /// Shared set of in-flight calls: Start adds to it, End removes from it, and the
        /// running-call queries read it.
        /// </summary>
        readonly RunningMethodCalls mRunningMethods = new RunningMethodCalls();
        /// <summary>
        /// Maps each enum value to its name, filled once in the constructor for every defined
        /// PlasticMethods value.
        /// </summary>
        readonly Dictionary<PlasticMethods, string> mMethodToString =
            new Dictionary<PlasticMethods, string>();

        /// <summary>
        /// Creates the singleton on first use; every static entry point except the MonitorStats
        /// queries goes through here.
        /// </summary>
        static CallLog Get()
        {
            if (mInstance == null)
                mInstance = new CallLog();

            return mInstance;
        }

        CallLog()
        {
            foreach (PlasticMethods method in Enum.GetValues(typeof(PlasticMethods)))
                mMethodToString.Add(method, method.ToString());
        }

        /// <summary>
        /// Volatile, so that a logger or telemetry client registered on one thread is seen by the
        /// threads that end calls.
        /// </summary>
        volatile ITransferredBytesLogger mTransferredBytesLogger = null;

        volatile EndMethodCall mEndMethodCallTelemetry = null;

        static CallLog mInstance = null;

        /// <summary>
        /// Static rather than per instance, so the monitor queries read it without going through
        /// Get.
        /// </summary>
        static MonitorStats mMonitorStats = new MonitorStats();
    }
}
