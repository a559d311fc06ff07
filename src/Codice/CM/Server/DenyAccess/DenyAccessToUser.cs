/*
 * Decides whether a user is denied access, based on a list of user names kept in a configuration
 * file. The constructor parses the file once into a Cache. Every later query first gives
 * HandleReloadEveryNSeconds a chance to refresh that cache, then looks the user up in the cached
 * set. Reloads are throttled by a minimum interval and driven by a file watcher held in the cache;
 * after a failed parse, the file is read again on later intervals.
 */
using System;
using System.Collections.Generic;

using Codice.LogWrapper;

using static PlasticPipe.PlasticProtocol.Server.ConnectionFromClient;

namespace Codice.CM.Server.DenyAccess
{
    public class DenyAccessToUser : IDenyAccessToUser
    {
        //
        // IDenyAccessToUser implementation
        //
        /// <summary>
        /// Check if we should deny access to the user.
        /// </summary>
        /// <returns>
        /// A boolean stating if access should be denied.
        /// </returns>
        bool IDenyAccessToUser.DenyAccessToUser(string user)
        {
            // The reload check runs before the lookup, so a query can pay for a file parse once
            // the interval has passed.
            HandleReloadEveryNSeconds(
                mConfigFile,
                mCache,
                mSecondsToReloadDenyAccessToUsers);

            // The lookup is an exact HashSet match with the default string comparer, so user names
            // are case-sensitive.
            return mCache.IsAccessDeniedForUser(user);
        }

        internal DenyAccessToUser(
            string configFile,
            int secondsToReloadDenyAccessToUsers)
        {
            mConfigFile = configFile;
            // If the first parse fails, the cache starts with an empty set and nobody is denied
            // until a later reload succeeds.
            mCache = InitializeCache(configFile);
            mSecondsToReloadDenyAccessToUsers = secondsToReloadDenyAccessToUsers;
        }

        private static void HandleReloadEveryNSeconds(
            string configFile,
            Cache cache,
            int seconds)
        {
            // Locking the cache lets only one thread at a time run the check and reload; the set
            // itself is guarded separately by the cache's list lock.
            lock(cache)
            {
                // With seconds at 60 and 30 seconds since the last check, this returns at once; a
                // value of zero or less lets every call through to the file check.
                if ((DateTime.Now - cache.LastCheck).TotalSeconds < seconds)
                {
                    return;
                }

                // The timestamp is updated before the file is examined, so even a failed reload
                // waits a full interval before it is tried again.
                cache.UpdateLastCheck();

                string path;
                // Nothing is done when the watcher reports no change, unless the previous parse
                // failed; in that case the file is read again anyway.
                if (!cache.Watcher.Changed(out path) && !cache.FailedLastFileReload)
                {
                    return;
                }

                if (!cache.Watcher.Exists())
                {
                    // A removed file empties the current set, so all users are allowed again.
                    cache.CleanList();
                    mLog.InfoFormat("denyaccesstouser config file is now empty. {0}", configFile);
                    return;
                }

                HashSet<string> deniedUsers;
                if (!ParseDenyAccessToUsersList.TryParseFile(configFile, out deniedUsers))
                {
                    // The old set stays in force, and the flag forces another attempt on the next
                    // interval.
                    cache.FailedLastFileReload = true;
                    return;
                }

                // The new set replaces the reference under the list lock rather than being merged
                // into the old one.
                cache.UpdateList(deniedUsers);
                cache.FailedLastFileReload = false;
            }
        }

        private static Cache InitializeCache(string configFile)
        {
            HashSet<string> deniedUsers;

            if (!ParseDenyAccessToUsersList.TryParseFile(
                    configFile,
                    out deniedUsers))
            {
                deniedUsers = new HashSet<string>();
            }

            return new Cache(
                configFile,
                deniedUsers);
        }

        /// <summary>
        /// Holds the current denied set, the file watcher and the reload timing state; the outer
        /// lock on the cache guards LastCheck and FailedLastFileReload, while
        /// mListOfDeniedUsersLock guards the set.
        /// </summary>
        private class Cache
        {
            internal DateTime LastCheck
            {
                get { return mLastCheck; }
            }

            internal WatchConfFileChanges Watcher
            {
                get { return mWatcher; }
            }

            internal bool FailedLastFileReload { get; set; }

            internal Cache(
                string configFile,
                HashSet<string> deniedUsers)
            {
                mLastCheck = DateTime.Now;

                mWatcher = new WatchConfFileChanges();
                mWatcher.Init(configFile);

                mListOfDeniedUsers = deniedUsers;
            }

            internal void UpdateLastCheck()
            {
                mLastCheck = DateTime.Now;
            }

            internal bool IsAccessDeniedForUser(string user)
            {
                lock (mListOfDeniedUsersLock)
                {
                    return mListOfDeniedUsers.Contains(user);
                }
            }

            internal void CleanList()
            {
                lock (mListOfDeniedUsersLock)
                {
                    mListOfDeniedUsers.Clear();
                }
            }

            internal void UpdateList(HashSet<string>newList)
            {
                lock (mListOfDeniedUsersLock)
                {
                    mListOfDeniedUsers = newList;
                }
            }

            private DateTime mLastCheck;

            private WatchConfFileChanges mWatcher;

            private object mListOfDeniedUsersLock = new object();
            private HashSet<string> mListOfDeniedUsers;
        }

        public const string DENIEDUSERS_CONFIG_FILE = "deniedusers.conf";

        private Cache mCache;
        private string mConfigFile;

        private readonly int mSecondsToReloadDenyAccessToUsers;

        private static readonly ILog mLog = LogManager.GetLogger("DenyAccessToUser");
    }
}
