/*
 * Describes one server method call over its life. It records who called (address, IP, build, user,
 * organization), the protocol and SSL version, the method, the repository, the current status, the
 * first error and the accumulated phase timings. Fields fixed at construction are readonly. Fields
 * that can change while other threads read them are guarded by mSyncLock, marked volatile or
 * updated with Interlocked, depending on the field. CallLog creates instances and reads them when
 * the call ends.
 */
using System;
using System.Net;
using System.Security.Authentication;
using System.Threading;

using Codice.CM.Common;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.Server
{
    /// <summary>
    /// Tracks a method invoked to be served by the server.
    /// Has to do with call information (client, lifecycle)
    /// rather than with the data itself.
    /// </summary>
    public class PlasticMethodCall
    {
        /// <summary>
        /// Phases of a call. A new instance starts in Run, and callers move it along with
        /// SetStatus.
        /// </summary>
        public enum Status
        {
            None,
            SslAuth,
            Proto,
            Read,
            Run,
            Trigger,
            WaitBackup,
            Send
        };

        public PlasticMethodCall(
            string protocol,
            PlasticMethods name,
            string clientAddress,
            IPAddress clientIp,
            short clientBuildNumber,
            bool bIsMethodRetry,
            bool bIsLocalOnlyPort,
            bool bIsWebUICall,
            DateTime startUtc)
        {
            // Interlocked increment on the shared static counter gives each instance a distinct,
            // increasing id across threads, starting at 1.
            mRequestId = Interlocked.Increment(ref RequestCount);

            mProtocol = protocol;
            mName = name;
            mClientAddress = clientAddress;
            mClientIp = clientIp;
            mClientBuildNumber = clientBuildNumber;
            mIsMethodRetry = bIsMethodRetry;
            mStartUtc = startUtc;
            mIsLocalOnlyPort = bIsLocalOnlyPort;
            mIsWebUICall = bIsWebUICall;
        }

        public PlasticMethods Name
        {
            get { lock (mSyncLock) { return mName; } }
        }

        public long RequestId
        {
            get { return mRequestId; }
        }

        public string Protocol { get { return mProtocol; } }
        public string ClientAddress { get { return mClientAddress; } }
        public IPAddress ClientIp { get { return mClientIp; } }

        public short ClientBuildNumber
        {
            get { lock (mSyncLock) { return mClientBuildNumber; } }
        }

        public bool IsWebUICall { get { return mIsWebUICall; } }

        public bool IsMethodRetry
        {
            get { lock (mSyncLock) { return mIsMethodRetry; } }
        }

        public bool IsSslCall { get { return mIsSslCall; } }

        public SslProtocols SslProtocol { get { return mSslProtocol; } }
        public bool IsAuthenticatedCall { get { return mbIsAuthenticated; } }

        public RepId RepId
        {
            get { lock (mSyncLock) { return mRepId; } }
        }

        public string Organization
        {
            get { lock (mSyncLock) { return mOrganization; } }
        }

        public uint OrganizationId
        {
            get { lock (mSyncLock) { return mOrganizationId; } }
        }

        public string UserName { get { return mUser; } }
        /// <summary>
        /// Reports the status as its enum name, for example "Read".
        /// </summary>
        public string CurrentStatus { get { return mStatus.ToString(); } }

        public int DeserializationTime
        {
            get { return Volatile.Read(ref mDeserializationTime); }
        }

        public int MethodProcessTime
        {
            get { return Volatile.Read(ref mMethodProcessTime); }
        }

        public int SerializationTime
        {
            get { return Volatile.Read(ref mSerializationTime); }
        }

        public int CompressTime
        {
            get { return Volatile.Read(ref mCompressTime); }
        }

        public Exception Error
        {
            get { lock (mSyncLock) { return mError; } }
        }

        public DateTime StartUtcTime { get { return mStartUtc; } }

        internal bool IsLocalOnlyPort { get { return mIsLocalOnlyPort; } }

        internal string DescriptionForInternalMethod
        {
            get { return mDescriptionForInternalMethod; }
        }

        internal bool IsInternalCall { get { return mIsInternalCall; } }

        /// <summary>
        /// Elapsed time since the call started; an end time before the start gives a negative span.
        /// </summary>
        public TimeSpan GetTime(DateTime endDateUtc)
        {
            return endDateUtc - mStartUtc;
        }

        public void SetAsAuthenticated()
        {
            mbIsAuthenticated = true;
        }

        /// <summary>
        /// Stores the SEID's Data as the user name, or null when no SEID is given.
        /// </summary>
        public void SetCurrentUserFromSeid(SEID seid)
        {
            mUser = seid == null ? null : seid.Data;
        }

        public void SetCurrentUser(string user)
        {
            mUser = user;
        }

        /// <summary>
        /// For callers that know only the name: the id stays 0, as CallLog leaves it.
        /// </summary>
        public void SetOrganization(string organization)
        {
            SetOrganization(organization, 0);
        }

        public void SetOrganization(string organization, uint orgId)
        {
            lock (mSyncLock)
            {
                mOrganization = organization;
                mOrganizationId = orgId;
            }
        }

        internal void SetAsInternalCall()
        {
            mIsInternalCall = true;
        }

        /// <summary>
        /// Sets the method, build number and retry flag together under the lock, so readers never
        /// see a mix of old and new values. It serves calls that were started before their method
        /// was known.
        /// </summary>
        internal void Complete(
            PlasticMethods methodName,
            short clientBuildNumber,
            bool bIsMethodRetry)
        {
            lock (mSyncLock)
            {
                mName = methodName;
                mClientBuildNumber = clientBuildNumber;
                mIsMethodRetry = bIsMethodRetry;
            }
        }

        internal void SetDescriptionForInternalMethod(string desc)
        {
            mDescriptionForInternalMethod = desc;
        }

        internal void SetRepId(RepId repId)
        {
            lock (mSyncLock)
            {
                mRepId = repId;
            }
        }

        /// <summary>
        /// The Add*Time methods accumulate milliseconds, so repeated phases add up:
        /// deserializations of 12 and 8 ms give 20. Reads use Volatile.Read to pair with
        /// Interlocked.
        /// </summary>
        internal void AddDeserializationTime(int msec)
        {
            Interlocked.Add(ref mDeserializationTime, msec);
        }

        internal void AddSerializationTime(int msec)
        {
            Interlocked.Add(ref mSerializationTime, msec);
        }

        internal void AddMethodProcessTime(int msec)
        {
            Interlocked.Add(ref mMethodProcessTime, msec);
        }

        internal void AddCompressTime(int msec)
        {
            Interlocked.Add(ref mCompressTime, msec);
        }

        /// <summary>
        /// Keeps only the first error reported and ignores later ones.
        /// </summary>
        internal void SetError(Exception ex)
        {
            lock (mSyncLock)
            {
                if (mError != null)
                    return;

                mError = ex;
            }
        }

        internal void SetStatus(Status status)
        {
            mStatus = status;
        }

        internal Status GetStatus()
        {
            return mStatus;
        }

        /// <summary>
        /// Marks the call as SSL; CallLog prints the SSL protocol only when this flag is set.
        /// </summary>
        internal void SetSsl(SslProtocols protocol)
        {
            mIsSslCall = true;
            mSslProtocol = protocol;
        }

        /// <summary>
        /// Changes only the method and leaves the build number and retry flag as they are, unlike
        /// Complete.
        /// </summary>
        internal void UpdateMethod(PlasticMethods newMethod)
        {
            lock (mSyncLock)
            {
                mName = newMethod;
            }
        }

        /// <summary>
        /// Protocol tags that CallLog passes when it starts calls and prints in its log line.
        /// </summary>
        public class Protocols
        {
            public const string
                DEVOPS = "devops",
                GIT = "git",
                GIT_HTTP = "githttp",
                LOCAL = "local",
                PLASTIC_PROTO = "plastic",
                REPLICATOR_DAEMON = "replicator",
                WEB = "web",
                JOB = "job";
        }

        /// <summary>
        /// Guards the fields below that change after construction and are read together or by other
        /// threads.
        /// </summary>
        readonly object mSyncLock = new object();
        readonly long mRequestId;

        readonly string mProtocol;
        readonly bool mIsWebUICall;
        readonly bool mIsLocalOnlyPort;
        readonly string mClientAddress;
        readonly IPAddress mClientIp;

        readonly DateTime mStartUtc;

        PlasticMethods mName;
        bool mIsMethodRetry;
        short mClientBuildNumber;
        string mOrganization;
        uint mOrganizationId;

        Exception mError = null;
        /// <summary>
        /// Stays Invalid until SetRepId is called; CallLog then prints an empty repository id.
        /// </summary>
        RepId mRepId = RepId.Invalid;

        /// <summary>
        /// Single-value flags and references that are set or replaced whole are volatile instead of
        /// locked.
        /// </summary>
        volatile bool mIsSslCall = false;
        volatile Status mStatus = Status.Run;
        volatile SslProtocols mSslProtocol = SslProtocols.None;
        volatile string mUser = null;
        volatile string mDescriptionForInternalMethod = null;
        volatile bool mbIsAuthenticated = false;
        volatile bool mIsInternalCall = false;

        /// <summary>
        /// Timing counters, changed only through Interlocked and read with Volatile.Read.
        /// </summary>
        int mDeserializationTime = 0;
        int mMethodProcessTime = 0;
        int mSerializationTime = 0;
        int mCompressTime = 0;

        /// <summary>
        /// Shared by all instances and touched only in the constructor.
        /// </summary>
        static long RequestCount = 0;
    }
}
