using System;
using System.Net.Http;
using System.Threading;
using Codice.LogWrapper;

namespace SecurityManager.Tokens
{
    /// <summary>
    /// Keeps the identity provider's key set in memory and on disk, so validation can start without
    /// network access and survives endpoint outages.
    /// </summary>
    public class JsonWebKeySetCache
    {
        // All the non-static members are immutable except for the three fields below.
        // The int64 values are always completely modified with a single instruction, and so do not need volatile.
        volatile Microsoft.IdentityModel.Tokens.JsonWebKeySet mKeySet;
        long mLastRefreshTicks;
        string mRawKeys;

        readonly SemaphoreSlim mRefreshGate = new SemaphoreSlim(1, 1);
        readonly string mJwksUrl;
        readonly string mCacheFilePath;
        readonly HttpClient mHttpClient;
        readonly long mRefreshThrottleMillis;
        readonly TimeSpan mRefreshWaitTimeout;
        internal static JsonWebKeySetCache Build(
            string jwksUrl, string cacheFilePath, HttpClient httpClient,
            TimeSpan refreshThrottle, TimeSpan refreshWaitTimeout)
        {
            // A readable cache file is used even if it is stale, and no download is made at build
            // time in that case; RefreshIfStale updates it later.
            if (!TryReadFromDisk(cacheFilePath, out string rawKeys))
            {
                //refreshForcedCancellation is not cancelled, no need for TryRefreshNow.
                try
                {
                    rawKeys = Download(httpClient, jwksUrl, CancellationToken.None);
                    WriteToDisk(cacheFilePath, rawKeys);
                }
                catch (Exception exc)
                {
                    mLog.ErrorFormat(
                        "Cannot initialize JSON Web Key Set from '{0}'. " +
                        "Starting without keys. Error: {1}{2}{3}",
                        jwksUrl,
                        exc.Message,
                        Environment.NewLine,
                        exc.StackTrace);
                }
            }

            // When neither disk nor network yields keys, the cache starts with an empty key set,
            // so every signed token fails until a refresh succeeds.
            Microsoft.IdentityModel.Tokens.JsonWebKeySet keySet = new Microsoft.IdentityModel.Tokens.JsonWebKeySet();
            if (!string.IsNullOrEmpty(rawKeys))
            {
                try
                {
                    keySet = new Microsoft.IdentityModel.Tokens.JsonWebKeySet(rawKeys);
                }
                catch (Exception exc)
                {
                    mLog.ErrorFormat("JSON Web Key Set cannot be parsed: {0}", exc.Message);
                    rawKeys = string.Empty;
                }
            }

            return new JsonWebKeySetCache(
                jwksUrl, cacheFilePath, httpClient,
                refreshThrottle, refreshWaitTimeout,
                rawKeys,
                keySet);
        }

        JsonWebKeySetCache(
            string jwksUrl,
            string cacheFilePath,
            HttpClient httpClient,
            TimeSpan refreshThrottle,
            TimeSpan refreshWaitTimeout,
            string rawKeys,
            Microsoft.IdentityModel.Tokens.JsonWebKeySet keySet)
        {
            mJwksUrl = jwksUrl;
            mCacheFilePath = cacheFilePath;
            mHttpClient = httpClient;
            // The throttle is stored in milliseconds so it can be compared directly with
            // Environment.TickCount64.
            mRefreshThrottleMillis = (long)refreshThrottle.TotalMilliseconds;
            mRefreshWaitTimeout = refreshWaitTimeout;
            mRawKeys = rawKeys;
            mKeySet = keySet;
        }

        //volatile read, never blocks.
        internal Microsoft.IdentityModel.Tokens.JsonWebKeySet CurrentKeySet => mKeySet;

        //Deliberate force of keys reload. No throttling or check for recent refreshes.
        //Runs with the lock or returns if the given token is cancelled while waiting for the lock.
        internal void Refresh(CancellationToken cancellationToken)
        {
            try
            {
                // If the token is cancelled while waiting, the method returns without refreshing
                // and without releasing the gate it never acquired.
                mRefreshGate.Wait(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            try
            {
                ReloadKeys(cancellationToken);
            }
            finally
            {
                mRefreshGate.Release();
            }
        }

        //Automatic refresh on the token validation path.
        //Checks for recent refreshes and downloads keys only if they are stale.
        //Won't wait more than refreshWaitTimeout for the currently running refresh to finish.
        //Never calls the endpoint more than once per refreshThrottle.
        //Never throws nor wait when the http endpoint is down.
        internal void RefreshIfStale()
        {
            //Return early if the stored keys are still fresh.
            if (HaveKeysBeenRefreshedRecently())
                return;

            //Return if the endpoint didn't respond on time.
            if (!mRefreshGate.Wait(mRefreshWaitTimeout))
                return;

            // A second check after the gate is acquired stops waiting threads from downloading the
            // keys again once a refresh has finished.
            try
            {
                //Return early if someone else refreshed while we were waiting for the lock.
                if (HaveKeysBeenRefreshedRecently())
                    return;

                ReloadKeys(CancellationToken.None);
            }
            finally
            {
                mRefreshGate.Release();
            }
        }

        void ReloadKeys(CancellationToken cancellationToken)
        {
            // The timestamp is taken before the download, so failed attempts also count toward the
            // throttle and a down endpoint is called at most once per throttle period.
            Interlocked.Exchange(ref mLastRefreshTicks, Environment.TickCount64);

            string rawKeys;
            Microsoft.IdentityModel.Tokens.JsonWebKeySet keySet;
            try
            {
                rawKeys = Download(mHttpClient, mJwksUrl, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception exc)
            {
                mLog.ErrorFormat("JSON Web Key Set cannot be refreshed from '{0}': {1}", mJwksUrl, exc.Message);
                return;
            }
            // When the downloaded text is unchanged, parsing and the disk write are skipped.
            if (rawKeys == mRawKeys)
                return;

            try
            {
                keySet = new Microsoft.IdentityModel.Tokens.JsonWebKeySet(rawKeys);
            }
            catch (Exception exc)
            {
                mLog.ErrorFormat("JSON Web Key Set cannot be parsed: {0}", exc.Message);
                return;
            }

            // mRawKeys is only written inside the gate, so keeping it in step with mKeySet depends
            // on every ReloadKeys call holding the gate.
            mRawKeys = rawKeys;
            // Readers see either the old or the new key set, never a partial one, because the
            // reference is swapped after parsing succeeds.
            mKeySet = keySet;
            WriteToDisk(mCacheFilePath, rawKeys);
        }

        bool HaveKeysBeenRefreshedRecently()
        {
            // TickCount64 is monotonic, so wall-clock changes do not affect the throttle; with the
            // initial value of 0 the first check counts as stale once uptime exceeds the throttle.
            return Environment.TickCount64 - Interlocked.Read(ref mLastRefreshTicks) < mRefreshThrottleMillis;
        }

        static string Download(HttpClient httpClient, string jwksUrl, CancellationToken cancellationToken)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, jwksUrl))
            using (var response = httpClient.Send(request, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                // Blocks on the async read; this is synchronous code and is expected to run off
                // any UI or single-threaded context.
                return response.Content.ReadAsStringAsync(cancellationToken).GetAwaiter().GetResult();
            }
        }

        static bool TryReadFromDisk(string filePath, out string rawKeys)
        {
            // Returns an empty string, not null, on failure, which Build treats as having no keys.
            rawKeys = string.Empty;
            if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath))
                return false;

            try
            {
                rawKeys = System.IO.File.ReadAllText(filePath);
                return true;
            }
            catch (Exception exc)
            {
                mLog.ErrorFormat("JSON Web Key Set cannot be read from '{0}': {1}", filePath, exc.Message);
                return false;
            }
        }

        static void WriteToDisk(string filePath, string rawKeys)
        {
            if (string.IsNullOrEmpty(filePath))
                return;

            try
            {
                // Not atomic: a crash mid-write can leave a truncated file, which will then fail
                // to parse on the next start.
                System.IO.File.WriteAllText(filePath, rawKeys);
            }
            catch (Exception exc)
            {
                //Caching is optional, so failing to save to disk is not critical.
                mLog.ErrorFormat("JSON Web Key Set cannot be written to '{0}': {1}", filePath, exc.Message);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("JsonWebKeySetCache");
    }
}
