/*
 * The per-thread slot is the ThreadStatic field inside CurrentCallContext. Current is a single
 * shared instance whose methods all act on the slot of the calling thread. With no context set,
 * the getters return defaults: null credentials, user and organization, Environment.MachineName,
 * the implicit transaction and version 0. The single-value setters create a context on demand
 * through GetOrCreate. SetNewCallContext, SetFromNetwork and CloneAndSetCallContext instead build
 * a new object and replace the slot. Clone is a shallow MemberwiseClone, so copies share their
 * credentials and author objects.
 */
using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Who makes the call the current thread serves, for which organization, from
    /// which machine and client version, and in which transaction. Each thread has
    /// its own; CmCallContext.Current reads and changes it.
    /// </summary>
    [Serializable]
    public class CmCallContext
    {
        public enum SecurityContext : byte
        {
            ctxNormal = 0
        }

        /// <summary>
        /// There is one instance for the whole process, but everything it reads or writes lives in
        /// the slot of the calling thread.
        /// </summary>
        public static CurrentCallContext Current
        {
            get { return mCurrent; }
        }

        public static CmCallContext Create()
        {
            return new CmCallContext();
        }

        /// <summary>
        /// Version of the assembly that holds the common types, the one the server
        /// announces.
        /// </summary>
        public static string GetCommonTypesVersion()
        {
            // This is the Version of the assembly that defines CmCallContext, formatted as its
            // four dotted numbers.
            return typeof(CmCallContext).Assembly.GetName().Version.ToString();
        }

        CmCallContext Clone()
        {
            // The copy is shallow: the references to credentials and author are shared with the
            // original.
            return (CmCallContext)MemberwiseClone();
        }

        /// <summary>
        /// Reads and changes the call context of the current thread.
        /// </summary>
        public class CurrentCallContext
        {
            public CmCallContext Get()
            {
                return mThreadContext;
            }

            public void Set(CmCallContext context)
            {
                mThreadContext = context;
            }

            public bool IsInitialized()
            {
                return mThreadContext != null;
            }

            public bool IsInitializedWithOrganization()
            {
                // An empty organization counts the same as having none.
                return mThreadContext != null
                    && !string.IsNullOrEmpty(mThreadContext.mOrganization);
            }

            public void Clean()
            {
                mThreadContext = null;
            }

            public CmCallContext Clone()
            {
                // Returning null when nothing is set lets the caller restore "no context" later
                // with Set.
                if (mThreadContext == null)
                    return null;

                return mThreadContext.Clone();
            }

            /// <summary>
            /// Leaves the context that was set untouched (others may hold it) and sets
            /// a copy of it with the given organization.
            /// </summary>
            public void CloneAndSetCallContext(string organization)
            {
                // With no context set, the copy starts from a fresh context with all defaults.
                CmCallContext result = mThreadContext == null ?
                    Create() : mThreadContext.Clone();

                result.mOrganization = organization;
                mThreadContext = result;
            }

            public void SetNewCallContext(string organization, Credentials credentials)
            {
                SetNewCallContext(organization, credentials, null);
            }

            /// <summary>
            /// Everything not passed in keeps its default: this machine's name, an empty version,
            /// version 0 and the implicit transaction. The previous context, including any
            /// transaction it had, is discarded.
            /// </summary>
            public void SetNewCallContext(
                string organization, Credentials credentials, SEID author)
            {
                CmCallContext result = Create();
                result.mOrganization = organization;
                result.mCredentials = credentials;
                result.mAuthor = author;
                mThreadContext = result;
            }

            public void SetFromNetwork(
                Credentials credentials,
                string organization,
                SecurityContext securityContext,
                string version,
                string machineName,
                Guid currentTransaction,
                short fullVersion,
                string importAuthor)
            {
                CmCallContext result = Create();
                result.mCredentials = credentials;
                result.mOrganization = organization;
                result.mSecurityContext = securityContext;
                result.mVersion = version;
                result.mMachineName = machineName;
                result.mCurrentTransaction = currentTransaction;
                result.mFullVersion = fullVersion;

                // An import author is used only when credentials are also given. It is turned into
                // an SEID with false as its second argument.
                if (!string.IsNullOrEmpty(importAuthor) && credentials != null)
                    result.mAuthor = new SEID(importAuthor, false);

                mThreadContext = result;
            }

            public SEID GetUser()
            {
                Credentials credentials = GetCredentials();

                if (credentials == null)
                    return null;

                return credentials.User;
            }

            /// <summary>
            /// The author of what the call creates: the one the call was made on
            /// behalf of, or else the user.
            /// </summary>
            public SEID GetAuthor()
            {
                // When no author was set, this falls back to the user, which is null when there
                // are no credentials.
                if (mThreadContext != null && mThreadContext.mAuthor != null)
                    return mThreadContext.mAuthor;

                return GetUser();
            }

            public Credentials GetCredentials()
            {
                return mThreadContext == null ? null : mThreadContext.mCredentials;
            }

            public void SetCredentials(Credentials credentials)
            {
                GetOrCreate().mCredentials = credentials;
            }

            public string GetOrganization()
            {
                return mThreadContext == null ? null : mThreadContext.mOrganization;
            }

            public void SetOrganization(string organization)
            {
                GetOrCreate().mOrganization = organization;
            }

            public string GetMachineName()
            {
                // With no context this is the local machine name. With a context it is whatever
                // was set there, and a context created locally starts with Environment.MachineName
                // too.
                return mThreadContext == null ?
                    Environment.MachineName : mThreadContext.mMachineName;
            }

            public Guid GetCurrentTransaction()
            {
                return mThreadContext == null ?
                    Constants.IMPLICIT_TRANSACTION : mThreadContext.mCurrentTransaction;
            }

            public void SetCurrentTransaction(Guid trId)
            {
                GetOrCreate().mCurrentTransaction = trId;
            }

            /// <summary>
            /// With no context there is nothing to clear, and GetCurrentTransaction already reports
            /// the implicit transaction.
            /// </summary>
            public void CleanCurrentTransaction()
            {
                if (mThreadContext == null)
                    return;

                mThreadContext.mCurrentTransaction = Constants.IMPLICIT_TRANSACTION;
            }

            /// <summary>
            /// Called when a transaction ends: the calls that follow on this thread
            /// run in the implicit transaction again.
            /// </summary>
            public void CleanTransactionData()
            {
                CleanCurrentTransaction();
            }

            public short GetFullVersion()
            {
                return mThreadContext == null ? (short)0 : mThreadContext.mFullVersion;
            }

            public void SetFullVersion(short fullVersion)
            {
                GetOrCreate().mFullVersion = fullVersion;
            }

            /// <summary>
            /// Calling SetCredentials, SetOrganization, SetCurrentTransaction or SetFullVersion on
            /// a thread with no context creates one. After such a call, IsInitialized returns true
            /// with every other field at its default.
            /// </summary>
            static CmCallContext GetOrCreate()
            {
                if (mThreadContext == null)
                    mThreadContext = Create();

                return mThreadContext;
            }

            /// <summary>
            /// Each thread starts with null here. A reused pool thread keeps whatever context an
            /// earlier call left until Set, Clean or a SetNew method replaces it.
            /// </summary>
            [ThreadStatic]
            static CmCallContext mThreadContext;
        }

        Credentials mCredentials;
        SEID mAuthor;
        string mOrganization;
        /// <summary>
        /// These defaults are captured when Create constructs the object. SetFromNetwork then
        /// overwrites the machine name and version with the values received.
        /// </summary>
        string mMachineName = Environment.MachineName;
        string mVersion = string.Empty;
        short mFullVersion;
        Guid mCurrentTransaction = Constants.IMPLICIT_TRANSACTION;
        SecurityContext mSecurityContext = SecurityContext.ctxNormal;

        static readonly CurrentCallContext mCurrent = new CurrentCallContext();
    }
}
