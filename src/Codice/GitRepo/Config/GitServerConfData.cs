/*
 * Holds the git server settings with their defaults and fills them from a settings file. Load
 * starts from the defaults, puts the storage folder under the server path, then hands each key and
 * value line to Set. Callers read the public fields directly, while the exported repository names
 * stay private and are only queried through IsExported. Scalar keys keep the last value read; list
 * keys gather every occurrence.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.BaseCommands.Sync.Settings.Git;
using Codice.LogWrapper;

namespace Codice.GitRepo.Config
{
    /// <summary>
    /// The values of gitserver.conf, one "key=value" a line ('#' starts a comment):
    /// tcp.port, http.port, http.basicauth, export.repo (repeated; none exports every
    /// repository), storage.basedirectory, txt.matchingmaxsize, mapping.interval (milliseconds),
    /// mapping.csetslimitbeforedumping, mapping.forcebranch (repeated),
    /// xlinks.skipunresolved, ignore.submoduleurl and ignore.xlinkrepo (repeated).
    /// A port of -1 leaves that protocol off.
    /// </summary>
    public class GitServerConfData
    {
        public int TcpPort = -1;
        public int HttpPort = -1;
        public bool UseHttpBasicAuthentication;
        public string StorageBaseDirectory;
        /// <summary>
        /// 5 * 1024 * 1024 = 5242880 bytes unless the file sets txt.matchingmaxsize.
        /// </summary>
        public long TxtMatchingMaxSizeInBytes = 5 * 1024 * 1024;
        public int MappingInterval = 300;
        public int MappingCsetsLimitBeforeDumping = 50;
        public List<string> BranchesToForceMap = new List<string>();
        public bool SkipUnresolvedXlink;
        public List<string> SubmoduleUrlsToIgnore = new List<string>();
        public List<string> XlinkReposToIgnore = new List<string>();
        public string DebugPackFiles;
        public List<GitRepositoryMapping> RepositoryMappings = new List<GitRepositoryMapping>();

        public bool IsTcpProtocolEnabled()
        {
            // Only a positive port counts, so 0 turns the protocol off just as -1 does.
            return TcpPort > 0;
        }

        public bool IsHttpProtocolEnabled()
        {
            return HttpPort > 0;
        }

        /// <summary>
        /// An empty set means no export.repo line was read; otherwise the name must be listed,
        /// compared ignoring case ("Main" matches "main").
        /// </summary>
        public bool IsExported(string repName)
        {
            if (mExportedRepositories.Count == 0)
                return true;

            return mExportedRepositories.Contains(repName);
        }

        internal static GitServerConfData Load(string path, string serverPath)
        {
            GitServerConfData result = new GitServerConfData();
            // This is set before the file check, so a missing file still yields a storage folder:
            // serverPath joined with "gitserver".
            result.StorageBaseDirectory = Path.Combine(serverPath, "gitserver");

            if (!File.Exists(path))
                return result;

            foreach (string rawLine in File.ReadAllLines(path))
            {
                // Trimming first means indented comments and lines of only spaces are skipped; a
                // '#' later in a line stays part of the value.
                string line = rawLine.Trim();

                if (line.Length == 0 || line.StartsWith("#"))
                    continue;

                int separator = line.IndexOf('=');
                // Rejects lines with no '=' (IndexOf gives -1) and lines with an empty key ("=5"
                // gives 0).
                if (separator <= 0)
                {
                    mLog.WarnFormat("Ignored line in {0}: {1}", path, line);
                    continue;
                }

                // The line splits at the first '=', so the value may itself hold '='. The key is
                // lowercased, so "TCP.Port" reaches the "tcp.port" case.
                result.Set(
                    line.Substring(0, separator).Trim().ToLowerInvariant(),
                    line.Substring(separator + 1).Trim());
            }

            return result;
        }

        void Set(string key, string value)
        {
            switch (key)
            {
                case "tcp.port":
                    // A value that is not a number makes int.Parse throw, which ends the whole
                    // Load; bool.Parse and long.Parse below behave the same way.
                    TcpPort = int.Parse(value);
                    return;
                case "http.port":
                    HttpPort = int.Parse(value);
                    return;
                case "http.basicauth":
                    UseHttpBasicAuthentication = bool.Parse(value);
                    return;
                case "export.repo":
                    mExportedRepositories.Add(value);
                    return;
                case "storage.basedirectory":
                    StorageBaseDirectory = value;
                    return;
                case "txt.matchingmaxsize":
                    TxtMatchingMaxSizeInBytes = long.Parse(value);
                    return;
                case "mapping.interval":
                    MappingInterval = int.Parse(value);
                    return;
                case "mapping.csetslimitbeforedumping":
                    MappingCsetsLimitBeforeDumping = int.Parse(value);
                    return;
                case "mapping.forcebranch":
                    BranchesToForceMap.Add(value);
                    return;
                case "xlinks.skipunresolved":
                    SkipUnresolvedXlink = bool.Parse(value);
                    return;
                case "ignore.submoduleurl":
                    SubmoduleUrlsToIgnore.Add(value);
                    return;
                case "ignore.xlinkrepo":
                    XlinkReposToIgnore.Add(value);
                    return;
                case "debug.packfiles":
                    DebugPackFiles = value;
                    return;
            }

            // An unknown key is only logged, and the rest of the file still applies.
            mLog.WarnFormat("Unknown gitserver.conf key: {0}", key);
        }

        readonly HashSet<string> mExportedRepositories =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        static readonly ILog mLog = LogManager.GetLogger("GitServerConf");
    }
}
