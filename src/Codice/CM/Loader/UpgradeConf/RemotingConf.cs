/*
 * Reads a legacy XML remoting configuration with regular expressions rather than an XML parser.
 * Parse finds every "<channel ...>" line and sorts it into TCP, SSL or UDT port lists using the
 * channel's port and bindTo attributes. It also collects a few tuning values into
 * ObsoleteProperties. MigrateOldRemotingParameters then copies those values into the server config
 * file, but only for settings that are still unset there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Codice.CM.Server;
using Codice.Utils;
using WebAdmin.Configuration.Models;

namespace Codice.CM.Loader.UpgradeConf {
    internal static class RemotingConf {
        /// <summary>
        /// Port lists found in the remoting file. All three stay empty when the file is missing or
        /// blank.
        /// </summary>
        internal class ParseResult {
            internal List<Port> TcpPorts = new List<Port>();
            internal List<SslPort> SslPorts = new List<SslPort>();
            internal List<Port> UdtPorts = new List<Port>();
        }

        /// <summary>
        /// Each field is null when its attribute is missing or cannot be parsed, so null means "not
        /// present" and not zero or false.
        /// </summary>
        internal class ObsoleteProperties {
            internal int? MinWorkerThreads;
            internal int? MaxWorkerThreads;
            internal bool? AbortRequestIfSocketCloses;
            internal int? TreeBufferSizeInMB;
            internal int? BlobBufferPoolCount;

            internal bool IsEmpty() {
                return !MinWorkerThreads.HasValue &&
                       !MaxWorkerThreads.HasValue &&
                       !AbortRequestIfSocketCloses.HasValue &&
                       !TreeBufferSizeInMB.HasValue &&
                       !BlobBufferPoolCount.HasValue;
            }
        }

        /// <summary>
        /// obsoleteProperties stays null when the file is missing or empty. Otherwise it is an
        /// object that may still be IsEmpty().
        /// </summary>
        internal static ParseResult Parse(string file, out ObsoleteProperties obsoleteProperties) {
            obsoleteProperties = null;
            ParseResult result = new ParseResult();
            if (!File.Exists(file)) {
                return result;
            }

            string content = File.ReadAllText(file);
            if (string.IsNullOrEmpty(content)) {
                return result;
            }

            // These attributes are searched across the whole file content, not inside a single
            // element.
            obsoleteProperties = ParseObsoleteProperties(content);
            // "." does not match a newline, so each match runs from "<channel " to the last ">" on
            // that same line. A channel element split across lines is cut short at the line end.
            Regex regx = new Regex(CHANNEL_REGEX);
            MatchCollection mc = regx.Matches(content);

            foreach (Match m in mc) {
                string match = m.ToString();
                // The secured channel is checked before UDT. Any channel that is neither secured
                // nor UDT is treated as TCP.
                if (match.Contains(".PlasticSecuredTcpChannel")) {
                    result.SslPorts.Add(ParseSslChannel(m.ToString()));
                    continue;
                }

                if (match.Contains(".UdtChannel")) {
                    result.UdtPorts.Add(ParseChannel(m.ToString()));
                    continue;
                }

                result.TcpPorts.Add(ParseChannel(m.ToString()));
            }

            return result;
        }

        /// <summary>
        /// Only fills settings that the server config leaves unset. Numbers count as unset when
        /// they are zero or below, and the abort flag when it is an empty string, so values already
        /// configured are kept. The file is then saved even when nothing changed.
        /// </summary>
        internal static void MigrateOldRemotingParameters(ObsoleteProperties remotingOldProps, string serverConfFilePath) {
            ServerConfigData serverCfg = ServerConfigDataFile.Load(serverConfFilePath);

            if (remotingOldProps.MaxWorkerThreads.HasValue && serverCfg.MaxWorkerThreads <= 0) {
                serverCfg.MaxWorkerThreads = remotingOldProps.MaxWorkerThreads.Value;
            }

            if (remotingOldProps.MinWorkerThreads.HasValue && serverCfg.MinWorkerThreads <= 0) {
                serverCfg.MinWorkerThreads = remotingOldProps.MinWorkerThreads.Value;
            }

            if (remotingOldProps.BlobBufferPoolCount.HasValue && serverCfg.BlobBufferPoolCount <= 0) {
                serverCfg.BlobBufferPoolCount = remotingOldProps.BlobBufferPoolCount.Value;
            }

            if (remotingOldProps.TreeBufferSizeInMB.HasValue && serverCfg.TreeBufferSizeInMB <= 0) {
                serverCfg.TreeBufferSizeInMB = remotingOldProps.TreeBufferSizeInMB.Value;
            }

            // The boolean is stored as the text "true" or "false".
            if (remotingOldProps.AbortRequestIfSocketCloses.HasValue && serverCfg.AbortRequestIfSocketCloses == string.Empty) {
                serverCfg.AbortRequestIfSocketCloses =
                    remotingOldProps.AbortRequestIfSocketCloses.Value ? TRUE_VALUE : FALSE_VALUE;
            }

            ServerConfigDataFile.Save(serverConfFilePath, serverCfg);
        }

        static ObsoleteProperties ParseObsoleteProperties(string content) {
            ObsoleteProperties result = new ObsoleteProperties();
            result.BlobBufferPoolCount = ReadIntProperty(BUFFER_POOL_MAX, content);
            result.TreeBufferSizeInMB = ReadIntProperty(TREE_BUFFER_SIZE, content);
            result.MinWorkerThreads = ReadIntProperty(MIN_THREADS, content);
            result.MaxWorkerThreads = ReadIntProperty(MAX_THREADS, content);


            // Anything other than a value bool.TryParse accepts, such as "True" or "false", leaves
            // the flag null.
            string abortRequestIfSockCloses = ReadProperty(ABORT_THREAD_IF_SOCKET_CLOSES, content);
            if (string.IsNullOrEmpty(abortRequestIfSockCloses)) {
                return result;
            }

            if (bool.TryParse(abortRequestIfSockCloses, out bool boolValue)) {
                result.AbortRequestIfSocketCloses = boolValue;
            }

            return result;
        }

        /// <summary>
        /// Returns null for a missing attribute or a non-integer value. For example, MinThreads="8"
        /// gives 8, and MinThreads="eight" gives null.
        /// </summary>
        static int? ReadIntProperty(string propertyName, string fileContent) {
            string prop = ReadProperty(propertyName, fileContent);

            if (string.IsNullOrEmpty(prop)) {
                return null;
            }

            int propValue;
            if (!int.TryParse(prop, out propValue)) {
                return null;
            }

            return propValue;
        }

        /// <summary>
        /// A missing or non-numeric port becomes 0, and a missing bindTo becomes "any". For
        /// example, port="8087" with no bindTo gives 8087 bound to "any".
        /// </summary>
        static Port ParseChannel(string channel) {
            Port port = new Port();

            int ival = 0;
            if (!int.TryParse(ReadProperty(PORT, channel), out ival))
                ival = 0;

            port.PortNumber = ival;

            string bindTo = ReadProperty(BIND_TO, channel);
            port.BindTo = string.IsNullOrEmpty(bindTo) ? BIND_TO_ANY : bindTo;

            return port;
        }

        static SslPort ParseSslChannel(string channel) {
            Port port = ParseChannel(channel);

            SslPort sslPort = new SslPort();
            sslPort.PortNumber = port.PortNumber;
            sslPort.BindTo = port.BindTo;
            sslPort.PfxCertificate = ReadProperty(SSL_PFX_FILE, channel);
            // The stored password text is passed through CryptoServices before being kept on the
            // SSL port.
            sslPort.PfxPassword = CryptoServices.GetDecryptedPassword(ReadProperty(SSL_PFX_FILE_PASS, channel));

            return sslPort;
        }

        /// <summary>
        /// Matches name = "value" allowing spaces around "=" and returns the first match only.
        /// [^"]+ means an empty value ("") does not match and also yields string.Empty. The name is
        /// put into the pattern unescaped, which works because every name used is plain letters.
        /// </summary>
        static string ReadProperty(string propertyName, string contentn) {
            Match match = Regex.Match(contentn, $"{propertyName}\\s*=\\s*\"([^\"]+)\"");
            if (!match.Success) {
                return string.Empty;
            }

            return match.Groups[1].Value;
        }

        const string CHANNEL_REGEX = "<channel .+>";

        const string TRUE_VALUE = "true";
        const string FALSE_VALUE = "false";
        const string BUFFER_POOL_MAX = "BufferPoolMax";
        const string TREE_BUFFER_SIZE = "TreeBufferSize";
        const string MIN_THREADS = "MinThreads";
        const string MAX_THREADS = "MaxThreads";
        const string ABORT_THREAD_IF_SOCKET_CLOSES = "AbortThreadIfSocketCloses";
        const string PORT = "port";
        const string BIND_TO = "bindTo";
        const string BIND_TO_ANY = "any";
        const string SSL_PFX_FILE = "sslPfxFile";
        const string SSL_PFX_FILE_PASS = "sslPfxFilePassword";
    }
}
