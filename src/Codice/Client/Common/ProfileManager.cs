/*
 * Keeps server connection profiles in two stores: a persistent one that mirrors the profiles XML
 * file when a config path is available, and an in-memory temporary one. Each store guards a
 * case-insensitive dictionary keyed by server with a lock. Before most operations it re-reads the
 * file if the file's stamp changed, and it writes the whole set back after each change. Lookups
 * try the exact server string first, then, for cloud servers, any stored server that
 * BuildPlasticServer parses as equal. Saving or adding a persistent profile drops the temporary
 * profile for that server, and reads prefer persistent over temporary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Codice.LogWrapper;
using Codice.Utils;
using PlasticPipe;

namespace Codice.Client.Common
{
    public class ProfileManager
    {
        /// <summary>
        /// File name handed to ConfigFileLocation to build the default path of the persistent
        /// store.
        /// </summary>
        public const string PROFILES_FILE_NAME = "profiles.conf";

        /// <summary>
        /// Parses server strings so that differently written cloud servers can be matched. It is
        /// passed into every store operation that searches by server.
        /// </summary>
        readonly BuildPlasticServer mBuildPlasticServer;
        /// <summary>
        /// Never backed by disk, so its contents last only for this instance or until
        /// ClearTemporaryProfiles.
        /// </summary>
        readonly ProfilesCache mTemporaryProfiles;
        /// <summary>
        /// Backed by a DiskCache only when a non-empty config path was given.
        /// </summary>
        readonly ProfilesCache mPersistentProfiles;

        /// <summary>
        /// If the default location cannot be resolved, the path is null and the persistent store
        /// stays in memory only.
        /// </summary>
        public static ProfileManager Create(BuildPlasticServer buildPlasticServer)
        {
            return new ProfileManager(GetDefaultConfigFilePath(), buildPlasticServer);
        }

        /// <summary>
        /// A null path makes both stores memory-only.
        /// </summary>
        public static ProfileManager CreateForTestingWithoutDiskStorage(BuildPlasticServer buildPlasticServer)
        {
            return new ProfileManager(null, buildPlasticServer);
        }

        public static ProfileManager CreateForTesting(string configFilePath, BuildPlasticServer buildPlasticServer)
        {
            return new ProfileManager(configFilePath, buildPlasticServer);
        }

        public static ServerProfile CreateProfile(string serverName,
            Codice.CM.Common.SEIDWorkingMode serverWorkingMode,
            string securityConfig)
        {
            ServerProfile profile = new ServerProfile(
                serverName,
                serverWorkingMode,
                securityConfig);

            return profile;
        }

        /// <summary>
        /// Merges two profiles files into the destination file. Destination entries load first,
        /// then every source entry is added or replaces its match, and the result is written back
        /// sorted by server. Example: if the destination holds A and B and the source holds B' and
        /// C, the written file holds A, B' and C.
        /// </summary>
        public static void AddSourceProfilesToDestination(
            string sourceProfileFilePath,
            string destinationProfilesPath)
        {
            // we are not going to do any normalization at all, as the purpose
            // here is to have the source profiles override the destination ones,
            // we are just basically copying profiles from one file to a new one
            BuildPlasticServer bps = new BuildPlasticServer();

            // A store without a DiskCache, so nothing touches disk until the explicit Save at the
            // end.
            ProfilesCache profiles = new ProfilesCache(null);

            // Storage.Load opens with FileMode.Open, so a missing destination file throws here. A
            // file that fails to deserialize yields null and contributes nothing.
            XmlServerProfileData destinationProfileData = Storage.Load(destinationProfilesPath);
            if (destinationProfileData != null && destinationProfileData.Profiles != null)
            {
                foreach (XmlServerProfile xmlDestinationProfile in destinationProfileData.Profiles)
                {
                    ServerProfile destinationProfile = ConvertProfiles.SingleFromXmlFormat(xmlDestinationProfile);

                    // A default entry may replace an earlier one for the same server, while other
                    // entries are only added when no matching server exists yet. So among
                    // non-default entries for a server, the first one wins.
                    if (xmlDestinationProfile.IsDefault)
                    {
                        profiles.TryAddOrUpdate(destinationProfile, bps);
                        continue;
                    }

                    profiles.TryAdd(destinationProfile, bps);
                }
            }

            // Source entries override whatever the destination held for the same server, exact or
            // cloud-equivalent.
            var disarmedProfiles = ConvertProfiles.MultipleFromXmlFormat(Storage.Load(sourceProfileFilePath));

            foreach (ServerProfile sourceProfile in disarmedProfiles)
            {
                profiles.TryAddOrUpdate(sourceProfile, bps);
            }

            List<ServerProfile> armedProfiles = profiles.GetProfiles();

            // The count must equal the number of profiles enumerated, because MultipleToXmlFormat
            // sizes its array from it.
            Storage.Save(
                ConvertProfiles.MultipleToXmlFormat(
                    armedProfiles.OrderBy(p => p.Server),
                    armedProfiles.Count),
                destinationProfilesPath);
        }

        /// <summary>
        /// Returns silently when an identical profile is already stored. Only an actual add or
        /// replace is logged.
        /// </summary>
        public void SaveTemporaryProfile(ServerProfile profile)
        {
            bool bSaved = mTemporaryProfiles.TryAddOrUpdate(profile, mBuildPlasticServer);

            if (!bSaved)
                return;

            mLog.InfoFormat("Temporary profile to connect to [{0}] was saved",
                profile.Server);
        }

        /// <summary>
        /// Returns false when the persistent store already holds an identical profile, and in that
        /// case the temporary profile for the server is left in place.
        /// </summary>
        public bool SaveProfile(ServerProfile profile)
        {
            bool bSaved = mPersistentProfiles.TryAddOrUpdate(profile, mBuildPlasticServer);

            if (!bSaved)
                return false;

            // Once the profile is persisted, the temporary entry for the same server is dropped so
            // GetAllProfiles does not list that server twice.
            RemoveTemporaryProfile(
                profile.Server, mTemporaryProfiles, mBuildPlasticServer);
            return true;
        }

        /// <summary>
        /// Unlike SaveProfile, this never replaces an entry. It fails when the exact server, or for
        /// cloud servers an equivalent one, is already stored.
        /// </summary>
        public bool TryAddProfileIfMissingForServer(ServerProfile profile)
        {
            bool profileAdded = mPersistentProfiles.TryAdd(profile, mBuildPlasticServer);
            if (!profileAdded)
                return false;

            RemoveTemporaryProfile(
                profile.Server, mTemporaryProfiles, mBuildPlasticServer);
            return true;
        }

        public List<ServerProfile> GetPersistentProfiles()
        {
            return mPersistentProfiles.GetProfiles();
        }

        /// <summary>
        /// Sorts by server with culture-sensitive string comparison.
        /// </summary>
        public List<ServerProfile> GetPersistentProfilesSortedByServer()
        {
            List<ServerProfile> result = mPersistentProfiles.GetProfiles();
            result.Sort((p1, p2) =>
                p1.Server.CompareTo(p2.Server));
            return result;
        }

        /// <summary>
        /// Persistent profiles come first, then temporary ones. A server saved only through
        /// SaveTemporaryProfile while also persisted appears twice.
        /// </summary>
        public List<ServerProfile> GetAllProfiles()
        {
            List<ServerProfile> result = mPersistentProfiles.GetProfiles();
            result.AddRange(mTemporaryProfiles.GetProfiles());
            return result;
        }

        /// <summary>
        /// Returns the stored keys, which are the server strings exactly as they were saved.
        /// </summary>
        public List<string> GetProfileServers()
        {
            return mPersistentProfiles.GetServers();
        }

        /// <summary>
        /// Persistent profiles take precedence. The temporary store is consulted only when no
        /// persistent match, exact or cloud-equivalent, exists. A null server returns null before
        /// any store is touched.
        /// </summary>
        public ServerProfile GetProfileForServer(string server)
        {
            if (server == null)
                return null;

            if (mPersistentProfiles.TryGetByServer(server, mBuildPlasticServer, out ServerProfile profile))
            {
                return profile;
            }

            if (mTemporaryProfiles.TryGetByServer(server, mBuildPlasticServer, out profile))
            {
                return profile;
            }

            return null;
        }


        public bool TryGetPersistentProfileForServer(string server, out ServerProfile profile)
        {
            if (server == null)
            {
                profile = null;
                return false;
            }

            return mPersistentProfiles.TryGetByServer(server, mBuildPlasticServer, out profile);
        }

        /// <summary>
        /// Removes the entry only when the one stored under that exact server key also matches in
        /// working mode and security config. No cloud-equivalence matching is done here.
        /// </summary>
        public bool TryDeleteProfile(ServerProfile profile)
        {
            return mPersistentProfiles.TryRemove(profile);
        }

        public void ClearTemporaryProfiles()
        {
            mTemporaryProfiles.Clear();
        }

        /// <summary>
        /// A null or empty path yields a memory-only persistent store, which is how disk storage is
        /// turned off.
        /// </summary>
        ProfileManager(string configFilePath, BuildPlasticServer buildPlasticServer)
        {
            mPersistentProfiles = new ProfilesCache(string.IsNullOrEmpty(configFilePath)
                ? null
                : new DiskCache(configFilePath));
            mTemporaryProfiles = new ProfilesCache(null);
            mBuildPlasticServer = buildPlasticServer;
        }

        /// <summary>
        /// Any failure to resolve the location is logged at debug level and turned into null, which
        /// the constructor treats as no disk storage.
        /// </summary>
        static string GetDefaultConfigFilePath()
        {
            try
            {
                return ConfigFileLocation.GetConfigFilePath(PROFILES_FILE_NAME);
            }
            catch (Exception ex)
            {
                mLog.DebugFormat("Profiles config folder is not reachable. Error:{0}{1}{2}",
                    ex.Message, Environment.NewLine, ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Stays silent when nothing matched. Otherwise it logs the key that was actually removed,
        /// which for a cloud server can differ from the requested string.
        /// </summary>
        static void RemoveTemporaryProfile(
            string server,
            ProfilesCache temporaryProfiles,
            BuildPlasticServer buildPlasticServer)
        {
            if (!temporaryProfiles.TryRemoveByServer(server, buildPlasticServer, out string serverRemoved))
                return;

            mLog.InfoFormat("Temporary profile for server [{0}] was removed", serverRemoved);
        }

        /// <summary>
        /// Keeps a profiles dictionary in step with the config file, using a file stamp to skip
        /// re-reading an unchanged file.
        /// </summary>
        class DiskCache
        {
            readonly string mConfigFileFullPath;
            /// <summary>
            /// Replaced after each load and each save, so a later check can tell whether the file
            /// changed since then.
            /// </summary>
            volatile FileStamp mConfigFileStamp;

            internal DiskCache(string configFilePath)
            {
                mConfigFileFullPath = configFilePath;
                mConfigFileStamp = new FileStamp();
            }

            /// <summary>
            /// Runs under the owning ProfilesCache lock. When the current stamp differs from the
            /// stored one, it clears the dictionary and reloads it; a file with no profiles leaves
            /// it empty. Exceptions are only logged.
            /// </summary>
            internal void UpdateFromDiskIfNeeded(Dictionary<string, ServerProfile> profilesByServer)
            {
                if (string.IsNullOrEmpty(mConfigFileFullPath))
                    return;

                try
                {
                    FileStamp currentFileStamp = new FileStamp(mConfigFileFullPath);
                    if (mConfigFileStamp.Equals(currentFileStamp))
                        return;

                    // A zero-size file is not parsed and is treated as holding no profiles.
                    XmlServerProfileData xmlProfileData = currentFileStamp.Size <= 0
                        ? null
                        : Storage.Load(mConfigFileFullPath);

                    profilesByServer.Clear();

                    if (xmlProfileData == null ||
                        xmlProfileData.Profiles == null ||
                        xmlProfileData.Profiles.Length == 0)
                    {
                        mConfigFileStamp = currentFileStamp;
                        return;
                    }

                    foreach (XmlServerProfile xmlServerProfile in xmlProfileData.Profiles)
                    {
                        ServerProfile serverProfile = ConvertProfiles.SingleFromXmlFormat(xmlServerProfile);

                        // Duplicate servers in the file collapse to one entry: the first one wins
                        // unless a later one is marked default. Keys compare case-insensitively,
                        // so 'A' and 'a' count as duplicates.
                        if (xmlServerProfile.IsDefault ||
                            !profilesByServer.ContainsKey(serverProfile.Server))
                        {
                            profilesByServer[serverProfile.Server] = serverProfile;
                        }
                    }

                    mConfigFileStamp = currentFileStamp;

                    // Fewer entries than the file holds means duplicates were dropped, so the file
                    // is rewritten without them. Example: three entries, two of them for the same
                    // server, give a count of 2 against 3, so SaveToDisk runs.
                    if (profilesByServer.Count == xmlProfileData.Profiles.Length)
                        return;

                    SaveToDisk(profilesByServer);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("Profiles could not be loaded from disk: {0}{1}{2}",
                        ex.Message, Environment.NewLine, ex.StackTrace);
                }
            }

            /// <summary>
            /// Writes every profile sorted by server, then refreshes the stamp so this process's
            /// own write does not trigger a reload on the next check. A failure is logged and keeps
            /// the old stamp.
            /// </summary>
            internal void SaveToDisk(Dictionary<string, ServerProfile> profilesByServer)
            {
                if (string.IsNullOrEmpty(mConfigFileFullPath))
                    return;

                try
                {
                    // Values and Count are read from the same dictionary under the caller's lock,
                    // so the array size matches the enumeration.
                    XmlServerProfileData xmlToSave = ConvertProfiles.MultipleToXmlFormat(
                        profilesByServer.Values.OrderBy(p => p.Server),
                        profilesByServer.Count);
                    Storage.Save(xmlToSave, mConfigFileFullPath);

                    mConfigFileStamp = new FileStamp(mConfigFileFullPath);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("Profiles could not be saved to disk: {0}{1}{2}",
                        ex.Message, Environment.NewLine, ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Maps between ServerProfile and the XmlServerProfile form stored in the file.
        /// </summary>
        static class ConvertProfiles
        {
            /// <summary>
            /// Null data or a null profile array gives an empty list, never null.
            /// </summary>
            internal static List<ServerProfile> MultipleFromXmlFormat(XmlServerProfileData xmlData)
            {
                if (xmlData == null || xmlData.Profiles == null)
                    return new List<ServerProfile>(0);

                List<ServerProfile> result = new List<ServerProfile>(xmlData.Profiles.Length);

                foreach (XmlServerProfile xmlProfile in xmlData.Profiles)
                {
                    result.Add(SingleFromXmlFormat(xmlProfile));
                }

                return result;
            }

            /// <summary>
            /// Allocates exactly count slots and fills them in enumeration order. If count is
            /// larger than the number of profiles, the trailing slots stay null; if it is smaller,
            /// an IndexOutOfRangeException is thrown.
            /// </summary>
            internal static XmlServerProfileData MultipleToXmlFormat(
                IEnumerable<ServerProfile> serverProfiles, int count)
            {
                XmlServerProfileData result = new XmlServerProfileData();
                result.Profiles = new XmlServerProfile[count];

                if (count == 0)
                    return result;

                int index = 0;
                foreach (ServerProfile serverProfile in serverProfiles)
                {
                    XmlServerProfile xmlProfile = SingleToXmlFormat(serverProfile);
                    result.Profiles[index++] = xmlProfile;
                }

                return result;
            }

            /// <summary>
            /// The working mode is parsed from its stored string by SEIDWorkingModeConverter.
            /// </summary>
            internal static ServerProfile SingleFromXmlFormat(XmlServerProfile xmlProfile)
            {
                return new ServerProfile(
                    xmlProfile.Server,
                    SEIDWorkingModeConverter.GetEnumWorkingMode(xmlProfile.WorkingMode),
                    xmlProfile.SecurityConfig);
            }

            /// <summary>
            /// Name is set to the server string. IsDefault is not set here.
            /// </summary>
            static XmlServerProfile SingleToXmlFormat(ServerProfile serverProfile)
            {
                XmlServerProfile result = new XmlServerProfile();
                result.Name = serverProfile.Server;
                result.Server = serverProfile.Server;
                result.WorkingMode = serverProfile.WorkingMode.ToString();
                result.SecurityConfig = serverProfile.SecurityConfig;
                return result;
            }
        }

        static class Storage
        {
            /// <summary>
            /// FileMode.Create truncates an existing file, and FileShare.Read lets other readers
            /// open it while it is written.
            /// </summary>
            internal static void Save(XmlServerProfileData data, string path)
            {
                using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    XmlWriterSettings settings = new XmlWriterSettings() { Indent = true };
                    System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(XmlServerProfileData));
                    using (XmlWriter writer = XmlWriter.Create(stream, settings))
                    {
                        serializer.Serialize(writer, data);
                    }
                }
            }

            /// <summary>
            /// Failures to open the file propagate. A file that fails to deserialize is logged and
            /// returns null.
            /// </summary>
            internal static XmlServerProfileData Load(string path)
            {
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(XmlServerProfileData));
                    try
                    {
                        return (XmlServerProfileData)serializer.Deserialize(stream);
                    }
                    catch (Exception ex)
                    {
                        mLog.ErrorFormat("Profiles could not be loaded: {0}{1}{2}",
                            ex.Message, Environment.NewLine, ex.StackTrace);
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// A lock-protected, case-insensitive map from server to profile, optionally mirrored to
        /// disk through a DiskCache. Every operation except Clear first syncs from disk, and every
        /// change is saved back.
        /// </summary>
        class ProfilesCache
        {
            readonly DiskCache mDiskCache;
            readonly object mSyncLock = new object();
            readonly Dictionary<string, ServerProfile> mProfilesByServer =
                new Dictionary<string, ServerProfile>(
                    StringComparer.OrdinalIgnoreCase);

            internal ProfilesCache(DiskCache diskCache)
            {
                mDiskCache = diskCache;
            }

            /// <summary>
            /// Tries the exact key first. If that is absent, a cloud server is matched against
            /// stored keys by parsed equality, so two spellings of one cloud server resolve to the
            /// same profile.
            /// </summary>
            internal bool TryGetByServer(
                string server,
                BuildPlasticServer buildPlasticServer,
                out ServerProfile result)
            {
                result = null;

                lock (mSyncLock)
                {
                    if (mDiskCache != null)
                        mDiskCache.UpdateFromDiskIfNeeded(mProfilesByServer);

                    if (mProfilesByServer.TryGetValue(server, out result))
                        return true;

                    string storedProfileServer = GetStoredProfileServer(server,
                        mProfilesByServer.Keys,
                        buildPlasticServer);

                    if (storedProfileServer == null)
                        return false;

                    return mProfilesByServer.TryGetValue(storedProfileServer, out result);
                }
            }

            /// <summary>
            /// Finds an existing entry by exact key or cloud equivalence. If it matches the new
            /// profile in mode, security config and server, nothing is written and false is
            /// returned. Otherwise the old entry is removed and the new profile is stored under its
            /// own server string.
            /// </summary>
            internal bool TryAddOrUpdate(ServerProfile profile, BuildPlasticServer buildPlasticServer)
            {
                lock (mSyncLock)
                {
                    if (mDiskCache != null)
                        mDiskCache.UpdateFromDiskIfNeeded(mProfilesByServer);

                    if (!mProfilesByServer.TryGetValue(profile.Server, out ServerProfile storedProfile))
                    {
                        string storedProfileServer = GetStoredProfileServer(profile.Server,
                            mProfilesByServer.Keys,
                            buildPlasticServer);

                        if (storedProfileServer != null)
                            mProfilesByServer.TryGetValue(storedProfileServer, out storedProfile);
                    }

                    if (storedProfile != null)
                    {
                        if (IsSameProfile(profile, storedProfile))
                            return false;

                        // The old entry is removed under its stored key, which can differ from
                        // profile.Server for a cloud match. Without this the old cloud entry would
                        // remain beside the new one.
                        mProfilesByServer.Remove(storedProfile.Server);
                    }

                    mProfilesByServer[profile.Server] = profile;

                    if (mDiskCache != null)
                        mDiskCache.SaveToDisk(mProfilesByServer);

                    return true;
                }
            }

            /// <summary>
            /// Returns false if the exact server or a cloud-equivalent one is already present.
            /// Existing entries are never changed.
            /// </summary>
            internal bool TryAdd(ServerProfile profile, BuildPlasticServer buildPlasticServer)
            {
                lock (mSyncLock)
                {
                    if (mDiskCache != null)
                        mDiskCache.UpdateFromDiskIfNeeded(mProfilesByServer);

                    if (mProfilesByServer.ContainsKey(profile.Server))
                        return false;

                    string storedProfileServer = GetStoredProfileServer(profile.Server,
                        mProfilesByServer.Keys,
                        buildPlasticServer);

                    if (storedProfileServer != null)
                        return false;

                    mProfilesByServer[profile.Server] = profile;

                    if (mDiskCache != null)
                        mDiskCache.SaveToDisk(mProfilesByServer);

                    return true;
                }
            }

            /// <summary>
            /// Only an exact (case-insensitive) key match is considered.
            /// </summary>
            internal bool TryRemove(ServerProfile profile)
            {
                lock (mSyncLock)
                {
                    if (mDiskCache != null)
                        mDiskCache.UpdateFromDiskIfNeeded(mProfilesByServer);

                    if (!mProfilesByServer.TryGetValue(profile.Server, out ServerProfile storedProfile))
                        return false;

                    if (!IsSameProfile(profile, storedProfile))
                        return false;

                    if (!mProfilesByServer.Remove(storedProfile.Server))
                        return false;

                    if (mDiskCache != null)
                        mDiskCache.SaveToDisk(mProfilesByServer);

                    return true;
                }
            }

            /// <summary>
            /// Removes the entry found by exact key or cloud equivalence and reports the stored key
            /// that was removed.
            /// </summary>
            internal bool TryRemoveByServer(
                string server,
                BuildPlasticServer buildPlasticServer,
                out string removedServer)
            {
                lock (mSyncLock)
                {
                    if (mDiskCache != null)
                        mDiskCache.UpdateFromDiskIfNeeded(mProfilesByServer);

                    if (!mProfilesByServer.TryGetValue(server, out ServerProfile storedProfile))
                    {
                        string storedProfileServer = GetStoredProfileServer(server,
                            mProfilesByServer.Keys,
                            buildPlasticServer);

                        if (storedProfileServer == null ||
                            !mProfilesByServer.TryGetValue(storedProfileServer, out storedProfile))
                        {
                            removedServer = null;
                            return false;
                        }
                    }

                    mProfilesByServer.Remove(storedProfile.Server);
                    removedServer = storedProfile.Server;

                    if (mDiskCache != null)
                        mDiskCache.SaveToDisk(mProfilesByServer);

                    return true;
                }
            }

            internal List<ServerProfile> GetProfiles()
            {
                lock (mSyncLock)
                {
                    if (mDiskCache != null)
                        mDiskCache.UpdateFromDiskIfNeeded(mProfilesByServer);

                    // A new list, so callers can sort or extend it without touching the
                    // dictionary.
                    return new List<ServerProfile>(mProfilesByServer.Values);
                }
            }

            internal List<string> GetServers()
            {
                lock (mSyncLock)
                {
                    if (mDiskCache != null)
                        mDiskCache.UpdateFromDiskIfNeeded(mProfilesByServer);

                    return new List<string>(mProfilesByServer.Keys);
                }
            }

            /// <summary>
            /// Does not touch disk. In the code shown it is called only on the temporary store,
            /// which has no DiskCache.
            /// </summary>
            internal void Clear()
            {
                lock (mSyncLock)
                {
                    mProfilesByServer.Clear();
                }
            }

            /// <summary>
            /// Server names compare ignoring case. Working mode and security config must match
            /// exactly.
            /// </summary>
            static bool IsSameProfile(
                ServerProfile profile,
                ServerProfile storedProfile)
            {
                return profile.WorkingMode == storedProfile.WorkingMode &&
                    profile.SecurityConfig == storedProfile.SecurityConfig &&
                    profile.Server.Equals(storedProfile.Server, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Returns null for non-cloud servers, so for them only exact key lookups apply. For a
            /// cloud server, it returns the first stored key that parses to an equal server.
            /// </summary>
            static string GetStoredProfileServer(
                string serverUrl,
                IEnumerable<string> storedServers,
                BuildPlasticServer buildPlasticServer)
            {
                PlasticServer plasticServer = buildPlasticServer.FromString(serverUrl);

                if (!plasticServer.IsCloud)
                    return null;

                foreach (string storedServer in storedServers)
                {
                    if (plasticServer.EqualsTo(buildPlasticServer.FromString(storedServer)))
                        return storedServer;
                }

                return null;
            }
        }

        /// <summary>
        /// Shared by every instance and by the static helpers, including the nested storage
        /// classes.
        /// </summary>
        static ILog mLog = LogManager.GetLogger("ServerProfile");
    }
}
