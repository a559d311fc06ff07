/*
 * Loads and saves the server's listening endpoints as camel-case JSON, and compares two endpoint
 * lists to decide which endpoints to stop, start, or update in place. Endpoints are identified by
 * Port: ports found only in the old list are stopped, ports found only in the new list are
 * started, and ports in both are compared field by field. Load and Save catch exceptions, log
 * them, and return an empty list or false.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

using Codice.LogWrapper;
using PlasticPipe.Server;

namespace Codice.CM.Server.Configuration
{
    public static class NetworkConfiguration
    {
        public class EndPoint
        {
            /// <summary>
            /// Written as "tcp" or "udt" through the EnumMember values. Tcp equals the default, so
            /// it is left out when saving.
            /// </summary>
            [JsonConverter(typeof(StringEnumConverter))]
            [DefaultValue(TransportType.Tcp)]
            public TransportType Type;

            public enum TransportType
            {
                [EnumMember(Value = "tcp")]
                Tcp = 0,
                [EnumMember(Value = "udt")]
                Udt = 1
            }

            /// <summary>
            /// Any value other than None counts as SSL-enabled in Diff.HasSslEnabled.
            /// </summary>
            [JsonConverter(typeof(StringEnumConverter))]
            [DefaultValue(SecurityType.None)]
            public SecurityType Security;

            public enum SecurityType
            {
                [EnumMember(Value = "none")]
                None = 0,
                [EnumMember(Value = "ssl")]
                Ssl = 1,
                [EnumMember(Value = "noneAndSsl")]
                NoneAndSsl = 2
            }

            /// <summary>
            /// Port is the identity key that Diff uses to match endpoints across configurations.
            /// </summary>
            public int Port;

            public string BindTo;

            public bool RejectRemoteRequests;

            public bool ReuseAddress;

            public string SslPfxFile;
            public string SslPfxFilePassword;

            /// <summary>
            /// -1 means "keep the socket default". Since default values are ignored, -1 is not
            /// saved, and a field missing when loading keeps this initializer.
            /// </summary>
            [DefaultValue(-1)]
            public int ReceiveTimeoutMsec = -1;
            [DefaultValue(-1)]
            public int SendTimeoutMsec = -1;

            [DefaultValue(-1)]
            public int ReceiveBufferSizeBytes = -1;
            [DefaultValue(-1)]
            public int SendBufferSizeBytes = -1;

            /// <summary>
            /// Only values of 0 or more are copied. ReceiveTimeoutMsec = 0 sets a timeout of 0,
            /// while -1 leaves the SocketSettings value untouched.
            /// </summary>
            internal SocketSettings GetSocketSettings()
            {
                SocketSettings settings = new SocketSettings();

                if (ReceiveTimeoutMsec > -1)
                {
                    settings.ReceiveTimeout = ReceiveTimeoutMsec;
                }

                if (SendTimeoutMsec > -1)
                {
                    settings.SendTimeout = SendTimeoutMsec;
                }

                if (ReceiveBufferSizeBytes > -1)
                {
                    settings.ReceiveBufferSize = ReceiveBufferSizeBytes;
                }

                if (SendBufferSizeBytes > -1)
                {
                    settings.SendBufferSize = SendBufferSizeBytes;
                }

                return settings;
            }
        }

        public const string BIND_TO_ANY = "any";

        public static List<EndPoint> Load(string configurationFile)
        {
            // A missing file means no configured endpoints and is logged only at debug level.
            if (!File.Exists(configurationFile))
            {
                mLog.DebugFormat("Can't find network configuration file: '{0}'", configurationFile);
                return new List<EndPoint>();
            }

            try
            {
                string configFileJson = File.ReadAllText(configurationFile);
                // A JSON null literal deserializes to null and is turned into an empty list.
                return JsonConvert.DeserializeObject<List<EndPoint>>(configFileJson, mSerializerSettings)
                    ?? new List<EndPoint>();
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("There was an error loading configuration file '{0}': {1}", configurationFile, ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
                return new List<EndPoint>(0);
            }
        }

        public static bool Save(List<EndPoint> endPoints, string configurationFile)
        {
            try
            {
                string serializedEndPoints = JsonConvert.SerializeObject(
                    endPoints, Formatting.Indented, mSerializerSettings);
                // Overwrites the whole file with the serialized list.
                File.WriteAllText(configurationFile, serializedEndPoints);
                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("There was an error saving configuration file '{0}': {1}", configurationFile, ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Represents the diff between two network configuration
        /// </summary>
        public class Diff
        {
            public static Diff Create(List<EndPoint> before, List<EndPoint> after)
            {
                return new Diff(before, after);
            }

            public bool NothingChanged()
            {
                return mDelete.Count == 0 && mAdd.Count == 0 && mConcurrentSetSocketSetttings.Count == 0 && mConcurrentSetSslSetttings.Count == 0;
            }

            public List<EndPoint> ToStop()
            {
                return mDelete;
            }

            public List<EndPoint> ToStart()
            {
                return mAdd;
            }

            public List<EndPoint> ToSetSocketSettings()
            {
                return mConcurrentSetSocketSetttings;
            }

            public List<EndPoint> ToSetSslCertificate()
            {
                return mConcurrentSetSslSetttings;
            }

            [Flags]
            private enum ChangeType
            {
                Nothing = 0,
                NeedsRestart = 1 << 0,
                SocketSettings = 1 << 2,
                SslSettings = 1 << 3
            }

            /// <summary>
            /// Example: before = {8087 tcp, 8088 ssl}, after = {8088 ssl with a new pfx file,
            /// 9095}. Then mDelete = [8087], mAdd = [9095], and 8088 differs only in SSL settings,
            /// so the after 8088 goes to mConcurrentSetSslSetttings.
            /// </summary>
            private Diff(List<EndPoint> before, List<EndPoint> after)
            {
                mDelete = before.Except(after, new EndPointPortComparer()).ToList();
                mAdd = after.Except(before, new EndPointPortComparer()).ToList();

                // This Except uses reference equality, which works because mDelete holds the very
                // objects taken from before. What remains are the before endpoints whose port
                // still exists in after.
                List<EndPoint> changed = before.Except(mDelete).ToList();

                foreach (EndPoint beforeEndPoint in changed)
                {
                    // Never null, because every endpoint in changed has its port in after; if
                    // after repeats a port, the first match is used.
                    EndPoint afterEndPoint = after.Find(e => e.Port == beforeEndPoint.Port);
                    ChangeType changeType = CompareEndPoints(beforeEndPoint, afterEndPoint);
                    // CompareEndPoints returns NeedsRestart on its own and never combined with
                    // other flags, so equality is enough. A restart is expressed as stop old plus
                    // start new, and any socket or SSL changes go with it.
                    if (changeType == ChangeType.NeedsRestart)
                    {
                        mDelete.Add(beforeEndPoint);
                        mAdd.Add(afterEndPoint);
                        continue;
                    }

                    // Both flags can be set, and then the endpoint goes into both lists.
                    if (changeType.HasFlag(ChangeType.SocketSettings))
                    {
                        mConcurrentSetSocketSetttings.Add(afterEndPoint);
                    }
                    if (changeType.HasFlag(ChangeType.SslSettings))
                    {
                        mConcurrentSetSslSetttings.Add(afterEndPoint);
                    }
                }
            }

            /// <summary>
            /// Port is not compared because endpoints were paired by port. Changing transport,
            /// security mode, bind address, remote rejection or address reuse forces a restart,
            /// while timeouts, buffers and the pfx file can be applied to a running endpoint.
            /// </summary>
            private static ChangeType CompareEndPoints(EndPoint before, EndPoint after)
            {
                if (before.Type != after.Type ||
                    before.Security != after.Security ||
                    before.BindTo != after.BindTo ||
                    before.RejectRemoteRequests != after.RejectRemoteRequests ||
                    before.ReuseAddress != after.ReuseAddress)
                {
                    return ChangeType.NeedsRestart;
                }

                ChangeType result = ChangeType.Nothing;

                if (before.ReceiveTimeoutMsec != after.ReceiveTimeoutMsec ||
                    before.SendTimeoutMsec != after.SendTimeoutMsec ||
                    before.ReceiveBufferSizeBytes != after.ReceiveBufferSizeBytes ||
                    before.SendBufferSizeBytes != after.SendBufferSizeBytes)
                {
                    result |= ChangeType.SocketSettings;
                }

                if (before.SslPfxFile != after.SslPfxFile ||
                    before.SslPfxFilePassword != after.SslPfxFilePassword)
                {
                    result |= ChangeType.SslSettings;
                }

                return result;
            }

            /// <summary>
            /// True when SSL settings change in place, or when any endpoint being started or
            /// stopped, including through a restart, uses Ssl or NoneAndSsl.
            /// </summary>
            internal bool IsSslConfigurationChanged()
            {
                return mConcurrentSetSslSetttings.Any() || mAdd.Any(HasSslEnabled) || mDelete.Any(HasSslEnabled);
            }

            private static bool HasSslEnabled(EndPoint endPoint)
            {
                return endPoint.Security != EndPoint.SecurityType.None;
            }

            private readonly List<EndPoint> mConcurrentSetSocketSetttings = new List<EndPoint>();
            private readonly List<EndPoint> mConcurrentSetSslSetttings = new List<EndPoint>();
            private readonly List<EndPoint> mDelete = new List<EndPoint>();
            private readonly List<EndPoint> mAdd = new List<EndPoint>();

            private class EndPointPortComparer : IEqualityComparer<EndPoint>
            {
                /// <summary>
                /// Equality and hash both use only Port, so the two stay consistent for Except.
                /// </summary>
                bool IEqualityComparer<EndPoint>.Equals(EndPoint x, EndPoint y)
                {
                    return x.Port == y.Port;
                }

                int IEqualityComparer<EndPoint>.GetHashCode(EndPoint obj)
                {
                    return obj.Port;
                }
            }
        }

        /// <summary>
        /// Camel case maps a field like ReceiveTimeoutMsec to "receiveTimeoutMsec". Ignoring
        /// defaults and nulls keeps saved files limited to the values that differ from the
        /// defaults.
        /// </summary>
        private static JsonSerializerSettings mSerializerSettings = new JsonSerializerSettings()
        {
            ContractResolver = new DefaultContractResolver()
            {
                NamingStrategy = new CamelCaseNamingStrategy()
            },
            DefaultValueHandling = DefaultValueHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore
        };

        private static readonly ILog mLog = LogManager.GetLogger("NetworkConfiguration");
    }
}
