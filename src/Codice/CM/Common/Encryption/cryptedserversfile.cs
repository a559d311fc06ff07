/*
 * Reads and writes a text file that maps servers to key files, one "server keyfile" pair per line
 * split at the first space. Every lookup re-reads and parses the whole file, then matches the
 * server either by case-insensitive text or by parsing both names with BuildPlasticServer and
 * comparing them with EqualsTo. Adding appends a line. Removing rewrites the file from the
 * remaining entries and reports whether the removed key file is still named by another server, so
 * the caller can decide whether to delete it.
 */
using System.Collections.Generic;
using System.IO;
using PlasticPipe;

namespace Codice.CM.Common.Encryption
{
    /// <summary>
    /// One parsed line of the servers file.
    /// </summary>
    class ServerConfiguration
    {
        internal string Server;
        internal string KeyFile;
    }

    static class CryptedServersFile
    {
        /// <summary>
        /// Returns null when the file is missing, has no valid lines, or no entry matches.
        /// </summary>
        internal static string FindKeyFileForServer(
            string server,
            string crypterServersFile,
            BuildPlasticServer buildPlasticServer)
        {
            List<ServerConfiguration> serverConfigurations = GetServerConfigurations(crypterServersFile);

            if (serverConfigurations.Count == 0)
                return null;

            ServerConfiguration serverConfiguration = FindServerConfiguration(
                serverConfigurations, server, buildPlasticServer);

            return serverConfiguration == null ?
                null : serverConfiguration.KeyFile;
        }

        /// <summary>
        /// Appends without checking for an existing entry and creates the file if it is absent, so
        /// callers must look the server up first to avoid duplicates.
        /// </summary>
        internal static void AddEntryForServer(string server, string keyFile, string crypterServersFile)
        {
            using (StreamWriter writer = new StreamWriter(GetAppendStream(crypterServersFile)))
            {
                WriteServerEncryption(writer, server, keyFile);
            }
        }

        /// <summary>
        /// Both outputs stay null and false when there is nothing to remove. Otherwise the file is
        /// rewritten before keyFile is reported.
        /// </summary>
        internal static void RemoveEntryForServer(
            string server,
            string crypterServersFile,
            BuildPlasticServer buildPlasticServer,
            out string keyFile,
            out bool isKeyInUse)
        {
            keyFile = null;
            isKeyInUse = false;

            List<ServerConfiguration> serverConfigurations = GetServerConfigurations(crypterServersFile);

            if (serverConfigurations.Count == 0)
                return;

            ServerConfiguration serverConfiguration = FindServerConfiguration(
                serverConfigurations, server, buildPlasticServer);

            if (serverConfiguration == null)
                return;

            // The entry is removed before ContainsKeyFile runs, so isKeyInUse reflects only other
            // servers.
            serverConfigurations.Remove(serverConfiguration);
            SaveServerConfigurations(serverConfigurations, crypterServersFile);

            keyFile = serverConfiguration.KeyFile;
            isKeyInUse = ContainsKeyFile(serverConfigurations, keyFile);
        }
        /// <summary>
        /// Skips blank lines and lines without a space. After Trim a space can't sit at index 0, so
        /// the "&lt;= 0" test in effect rejects lines with no separator. For example, "srv:8087
        /// a.key" yields Server "srv:8087" and KeyFile "a.key". Anything after the first space,
        /// spaces included, becomes the key file.
        /// </summary>
        static List<ServerConfiguration> GetServerConfigurations(string configurationFile)
        {
            List<ServerConfiguration> result = new List<ServerConfiguration>();

            if (!File.Exists(configurationFile))
                return result;

            using (StreamReader reader =
                new StreamReader(new FileStream(configurationFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line == string.Empty)
                        continue;

                    int separatorIndex = line.IndexOf(CRIPTO_FILE_SEPARATOR);
                    if (separatorIndex <= 0)
                        continue;

                    ServerConfiguration serverConfiguration = new ServerConfiguration();

                    serverConfiguration.Server = line.Substring(0, separatorIndex);
                    serverConfiguration.KeyFile = line.Substring(separatorIndex + 1);

                    result.Add(serverConfiguration);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the first entry that matches in file order. Each entry is tried by plain text
        /// before the parsed comparison, so differently written names for the same server still
        /// match.
        /// </summary>
        static ServerConfiguration FindServerConfiguration(
            List<ServerConfiguration> serverConfigurations,
            string server,
            BuildPlasticServer buildPlasticServer)
        {
            PlasticServer plasticServer = buildPlasticServer.FromString(server);

            foreach (var serverConfiguration in serverConfigurations)
            {
                if (server.Equals(serverConfiguration.Server, System.StringComparison.OrdinalIgnoreCase))
                    return serverConfiguration;

                PlasticServer currentPlasticServer = buildPlasticServer.FromString(serverConfiguration.Server);

                if (plasticServer.EqualsTo(currentPlasticServer))
                    return serverConfiguration;
            }

            return null;
        }

        static void WriteServerEncryption(StreamWriter writer, string server, string keyFile)
        {
            writer.WriteLine(server + CRIPTO_FILE_SEPARATOR + keyFile);
        }

        /// <summary>
        /// FileMode.Create truncates the file, so an empty list leaves an empty file.
        /// </summary>
        static void SaveServerConfigurations(
            List<ServerConfiguration> serverConfigurations,
            string configurationFile)
        {
            using (StreamWriter writer = new StreamWriter(GetCreateStream(configurationFile)))
            {
                foreach (ServerConfiguration serverConfiguration in serverConfigurations)
                {
                    WriteServerEncryption(writer, serverConfiguration.Server, serverConfiguration.KeyFile);
                }
            }
        }

        /// <summary>
        /// Case-sensitive ordinal string equality, so two spellings of the same key file name count
        /// as different.
        /// </summary>
        static bool ContainsKeyFile(List<ServerConfiguration> serverConfigurations, string keyFile)
        {
            foreach (ServerConfiguration serverConfiguration in serverConfigurations)
            {
                if (keyFile == serverConfiguration.KeyFile)
                    return true;
            }

            return false;
        }

        static Stream GetAppendStream(string filePath)
        {
            return new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.Read);
        }

        static Stream GetCreateStream(string filePath)
        {
            return new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.Read);
        }

        const char CRIPTO_FILE_SEPARATOR = ' ';
    }
}
