/*
 * Throttles credential checks per client address and user name. TimeProtectedGetSeid asks
 * GetSeidTimeProtection whether the pair still has room in its sliding window, then calls the SEID
 * provider. On a credential failure it records the attempt, sleeps for a backoff chosen from the
 * failures already in the window, and rethrows; a success clears the pair's window. Windows live
 * in a concurrent dictionary keyed by address and case-insensitive user, and each is locked on its
 * own. Only IsGetSeidAttemptValidForPeriod adds windows, so it must run before the failure and
 * success callbacks for the same pair.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;
using PlasticPipe.Server;

namespace SecurityManager.Users.GetSeid
{
    public sealed class GetSeidTimeProtection
    {
        internal GetSeidTimeProtection(
            string organization,
            int maxAttemptsPerTimeWindow,
            TimeSpan timeWindowLength,
            TimeSpan[] backoffTimes,
            IActiveAlertTopic getSeidTimeProtectionAlertTopic)
        {
            mOrganization = organization;
            mMaxAttemptsPerTimeWindow = maxAttemptsPerTimeWindow;
            mTimeWindowLength = timeWindowLength;
            mBackoffTimes = backoffTimes;
            mGetSeidTimeProtectionAlertTopic = getSeidTimeProtectionAlertTopic;
        }

        /// <summary>
        /// Counts only recorded failures. With a limit of 3 and a 10-minute window, failures at
        /// minutes 0, 1 and 2 block a request at minute 5. At minute 10.5 the first failure has
        /// aged out, and a count of 2 lets the request through.
        /// </summary>
        internal bool IsGetSeidAttemptValidForPeriod(IPAddress source, string user, DateTime attemptTimestampUtc)
        {
            GetSeidAttempt attempt = new GetSeidAttempt(source, user);

            SlidingWindow window = mGetSeidAttempts.GetOrAdd(
                attempt, (attemp) => new SlidingWindow(
                    mTimeWindowLength, mMaxAttemptsPerTimeWindow));

            int countOfAttemptsInWindow;
            lock (window)
            {
                // Uses the later of the caller's time and the clock read inside the lock, because
                // the window throws when given a time before its last insert.
                DateTime lockedUtcNow = DateTime.UtcNow;
                countOfAttemptsInWindow = window.GetCurrentCount(
                    attemptTimestampUtc > lockedUtcNow ? attemptTimestampUtc : lockedUtcNow);
            }

            if (countOfAttemptsInWindow < mMaxAttemptsPerTimeWindow)
                return true;

            // A rejection raises an alert on the topic as well as returning false.
            mGetSeidTimeProtectionAlertTopic.Warning(
                "Detected a possible GetSeid abuse for user '{0}' (org. '{1}') from IP Address {2}",
                user, mOrganization, source);

            return false;
        }

        internal void OnFailedGetSeidAttempt(IPAddress source, string user, DateTime utcNow, out TimeSpan backoffTime)
        {
            GetSeidAttempt attempt = new GetSeidAttempt(source, user);

            SlidingWindow window;
            mGetSeidAttempts.TryGetValue(attempt, out window);

            // The count taken before the insert selects the backoff, so the first failure in an
            // empty window uses backoffTimes[0].
            int countOfAttemptsInWindow = -1;
            lock (window)
            {
                DateTime lockedUtcNow = DateTime.UtcNow;
                DateTime timestampUtc = utcNow > lockedUtcNow ? utcNow : lockedUtcNow;
                countOfAttemptsInWindow = window.GetCurrentCount(timestampUtc);
                window.Insert(timestampUtc);
            }

            backoffTime = GetAttemptBackoff(mBackoffTimes, countOfAttemptsInWindow);
        }

        internal void OnSuccessfulGetSeidAttempt(IPAddress source, string user)
        {
            GetSeidAttempt attempt = new GetSeidAttempt(source, user);

            SlidingWindow window;
            mGetSeidAttempts.TryGetValue(attempt, out window);

            lock (window)
            {
                window.Clear();
            }
        }

        /// <summary>
        /// With backoffTimes {1s, 2s, 5s}, counts 0, 1 and 2 give 1s, 2s and 5s, and any higher
        /// count stays at the last entry, 5s.
        /// </summary>
        static TimeSpan GetAttemptBackoff(TimeSpan[] backoffTimes, int attempt)
        {
            if (attempt < backoffTimes.Length)
                return backoffTimes[attempt];

            return backoffTimes[backoffTimes.Length - 1];
        }

        /// <summary>
        /// Key for one throttled pair; equality comes from GetSeidAttemptEqualityComparer, not from
        /// the struct's default.
        /// </summary>
        readonly struct GetSeidAttempt
        {
            internal readonly IPAddress Source;
            internal readonly string User;

            internal GetSeidAttempt(IPAddress source, string user)
            {
                Source = source;
                User = user;
            }
        }

        /// <summary>
        /// Holds recent failure timestamps, oldest first. Callers lock the instance around every
        /// use.
        /// </summary>
        public class SlidingWindow
        {
            public SlidingWindow(TimeSpan windowLength, int windowSize)
            {
                mTimestamps = new Queue<DateTime>();
                mWindowLength = windowLength;
                mWindowSize = windowSize;
            }

            /// <summary>
            /// Timestamps must not go backwards. When the queue is full the oldest entry is
            /// dropped, so it never holds more than windowSize entries.
            /// </summary>
            public void Insert(DateTime timestampUtc)
            {
                if (mLastTimestamp > timestampUtc)
                    throw new ArgumentException("The 'timestampUtc' inserted should be equal or greater than the last one.", "timestampUtc");

                if (mTimestamps.Count == mWindowSize)
                    mTimestamps.Dequeue();

                mLastTimestamp = timestampUtc;
                mTimestamps.Enqueue(mLastTimestamp);
            }

            /// <summary>
            /// Drops entries more than windowLength older than utcNow before counting; an entry
            /// exactly windowLength old still counts.
            /// </summary>
            public int GetCurrentCount(DateTime utcNow)
            {
                if (mLastTimestamp > utcNow)
                    throw new ArgumentException("The 'utcNow' argument should be equal or greater than the last timestamp inserted.", "utcNow");

                while (mTimestamps.Count > 0)
                {
                    if (utcNow - mTimestamps.Peek() <= mWindowLength)
                        break;

                    mTimestamps.Dequeue();
                }

                return mTimestamps.Count;
            }

            public void Clear()
            {
                mTimestamps.Clear();
            }

            /// <summary>
            /// Time of the last insert. Clear does not reset it, so later calls still cannot pass
            /// an earlier time.
            /// </summary>
            DateTime mLastTimestamp;
            readonly Queue<DateTime> mTimestamps;
            readonly TimeSpan mWindowLength;
            readonly int mWindowSize;
        }

        class GetSeidAttemptEqualityComparer : IEqualityComparer<GetSeidAttempt>
        {
            public bool Equals(GetSeidAttempt x, GetSeidAttempt y)
            {
                return x.Source.Equals(y.Source) && String.Equals(x.User, y.User, StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode(GetSeidAttempt obj)
            {
                // Users equal under case-insensitive comparison have equal lengths, so hashing the
                // length keeps hashes consistent with Equals.
                return obj.Source.GetHashCode() ^ obj.User.Length;
            }
        }

        readonly string mOrganization;
        readonly int mMaxAttemptsPerTimeWindow;
        readonly TimeSpan mTimeWindowLength;
        readonly TimeSpan[] mBackoffTimes;
        readonly IActiveAlertTopic mGetSeidTimeProtectionAlertTopic;
        readonly ConcurrentDictionary<GetSeidAttempt, SlidingWindow> mGetSeidAttempts =
            new ConcurrentDictionary<GetSeidAttempt, SlidingWindow>(new GetSeidAttemptEqualityComparer());
    }

    internal sealed class RegularGetSeid : IGetSeid
    {
        /// <summary>
        /// Passes the call straight through with no throttling.
        /// </summary>
        SEID IGetSeid.Get(ISEIDProvider seidProvider, string user, string password, short clientBuildNumber)
        {
            return seidProvider.GetSEID(user, password, clientBuildNumber);
        }
    }

    internal sealed class TimeProtectedGetSeid : IGetSeid
    {
        internal TimeProtectedGetSeid(
            string organization,
            GetSeidTimeProtection protection)
        {
            mOrganization = organization;
            mGetSeidTimeProtection = protection;
        }

        SEID IGetSeid.Get(ISEIDProvider seidProvider, string user, string password, short clientBuildNumber)
        {
            DateTime utcNow = DateTime.UtcNow;

            PlasticMethodCall callContext = CallLog.GetMethodCallRegisteredOnCurrentThread();
            // Calls with no registered client address are all counted under the loopback address.
            IPAddress source = callContext?.ClientIp ?? IPAddress.Loopback;

            // Rejected requests never reach the provider and are not recorded as failures.
            if (!mGetSeidTimeProtection.IsGetSeidAttemptValidForPeriod(source, user, utcNow))
            {
                mLog.ErrorFormat(
                    "Too many GetSeid attempts for user '{0}' on organization '{1}'",
                    user, String.IsNullOrEmpty(mOrganization) ? "NO_ORGANIZATION" : mOrganization);
                throw new CmException("TOO_MANY_FAILED_AUTHENTICATION_ATTEMPTS");
            }

            SEID result;
            try
            {
                result = seidProvider.GetSEID(user, password, clientBuildNumber);
            }
            catch (CmException ex) when (
                ex.KeyMessage == "UP_INVALID_CREDENTIALS" ||
                ex.KeyMessage == "INVALID_CREDENTIALS" ||
                ex.KeyMessage == "GENERIC_INVALID_CREDENTIALS" ||
                ex.KeyMessage == "SECURITY_USER_UNKNOWN" ||
                ex.KeyMessage == "NO_SUCH_USER")
            {
                // Only these credential errors count as failures; other exceptions propagate
                // without touching the window.
                TimeSpan backoffTime;
                mGetSeidTimeProtection.OnFailedGetSeidAttempt(source, user, utcNow, out backoffTime);

                // Logs the password's hash code, or -1 for null, instead of the password itself.
                mLog.ErrorFormat(
                    "Invalid GetSeid attempt for user '{0}' and hashcode(password) '{1}' on organization '{2}': {3}",
                    user, password?.GetHashCode() ?? -1, String.IsNullOrEmpty(mOrganization) ? "NO_ORGANIZATION" : mOrganization, ex.Message);

                // Blocks the calling thread for the backoff before the failure goes back to the
                // client.
                Thread.Sleep(backoffTime);

                // Re throw the CmException anyway, because we want the client to be notified about the failure
                throw;
            }

            // A success wipes the pair's failure history.
            mGetSeidTimeProtection.OnSuccessfulGetSeidAttempt(source, user);

            return result;
        }

        readonly string mOrganization;
        readonly GetSeidTimeProtection mGetSeidTimeProtection;

        static readonly ILog mLog = LogManager.GetLogger("TimeProtectedGetSeid");
    }
}
