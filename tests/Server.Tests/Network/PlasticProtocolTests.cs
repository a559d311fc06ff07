using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Threading.Tasks;

using Codice.Accelerator.Common;
using Codice.Accelerator.Interfaces;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Server;
using Codice.CM.Server.Configuration;
using Codice.Utils.Buffers;
using PlasticPipe;
using PlasticPipe.Certificates;
using PlasticPipe.Client;
using PlasticPipe.PlasticProtocol.Client;
using PlasticPipe.PlasticProtocol.Lz4;
using PlasticPipe.PlasticProtocol.Messages;
using PlasticPipe.PlasticProtocol.Messages.Serialization;
using PlasticPipe.PlasticProtocol.Server;
using PlasticPipe.PlasticProtocol.Server.Stubs;
using PlasticPipe.Tube;
using Xunit;

namespace Server.Tests.Network
{
    // The server as StartPlasticProtocolServer starts it, one plain and one SSL endpoint on
    // 127.0.0.1, and the client transport that one server uses to call another.
    // In the collection of the started server: its stop closes the process's client connections.
    [Collection("Server")]
    public class PlasticProtocolTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets fresh ports and servers.
        /// </summary>
        public PlasticProtocolTests()
        {
            // The layer alone: the per-call security checks (SecurityManager.AuthPerCall) are
            // the start's (Start/StartTests).
            PlasticPipe.Server.AuthPerCall.DisableAuthPerCall();

            // Only KeyValueHandler is registered. Calls to any other handler have no stub, which
            // the error test relies on.
            StubList stubList = new StubList();
            stubList.RegisterHandler("KeyValueHandler", new KeyValueIds(), null);

            // Both ports are taken from the OS before StartEndpoints binds them.
            mPort = FreePort();
            mSslPort = FreePort();

            // The SSL endpoint differs from the plain one only in its Security value.
            mServers = StartPlasticProtocolServer.StartEndpoints(
                stubList,
                new List<NetworkConfiguration.EndPoint>
                {
                    new NetworkConfiguration.EndPoint { Port = mPort, BindTo = "127.0.0.1" },
                    new NetworkConfiguration.EndPoint
                    {
                        Port = mSslPort, BindTo = "127.0.0.1",
                        Security = NetworkConfiguration.EndPoint.SecurityType.Ssl
                    }
                },
                null, null, AcceptLoopParams.None);
        }

        public void Dispose()
        {
            // Each endpoint is stopped so the next test's constructor can bind new ones.
            foreach (RunningSocketBasedServer server in mServers)
                server.Server.Stop();
            // Restores the process-wide setting that the constructor turned off, since other tests
            // in the collection need it on.
            PlasticPipe.Server.AuthPerCall.EnableAuthPerCall();
        }

        [Fact]
        public void CallReachesTheHandlerStubAndReturnsItsAnswer()
        {
            // The stub answers count 3 with 100, 101 and 102, so this list proves the call reached
            // KeyValueIds.
            Assert.Equal(new List<uint> { 100, 101, 102 }, GetNewValueIds(NewTransport(false), "{0}"));
        }

        [Fact]
        public void SslServesACallOnceTheUserAcceptsTheSelfSignedCertificate()
        {
            ClientTransport transport = NewTransport(true);

            // The first SSL call fails because the server's self-signed certificate is not known.
            // The exception carries that certificate.
            CmServerCertificateException e = Assert.Throws<CmServerCertificateException>(
                () => GetNewValueIds(transport, "ssl://{1}"));

            // Installing the certificate stands in for the user accepting it.
            ServerCertificateInstaller.InstallServerCertificate(e.Certificate, false);

            // The same transport then completes the call, with no new transport needed.
            Assert.Equal(new List<uint> { 100, 101, 102 }, GetNewValueIds(transport, "ssl://{1}"));
        }

        List<uint> GetNewValueIds(ClientTransport transport, string url)
        {
            GetNewValueIdsResponseMessage response = new GetNewValueIdsResponseMessage();
            transport.InvokeMethod(
                Server(url), PlasticMethods.GetNewValueIds, Creds(),
                new GetNewValueIdsMessage { Organization = "org", NamespaceName = "ns", Count = 3, User = Creds().User },
                response);
            // The transport fills the response object passed in, and the method returns its
            // Values.
            return response.Values;
        }

        [Fact]
        public void ErrorsReachTheCallerAndTheConnectionServesOn()
        {
            // A client that drops its connection halfway through its capabilities.
            using (TcpClient dropped = new TcpClient("127.0.0.1", mPort))
                dropped.GetStream().Write(new byte[] { 1, 2, 3 }, 0, 3);

            // The transport is made with LZ4 buffers and is reused for the failing calls and the
            // final good one.
            ClientTransport transport = NewTransport(true);

            // No stub claims the method: the server answers with an error.
            Assert.Throws<MethodVersion.MethodNotFoundException>(() => transport.InvokeMethod(
                Server("{0}"), PlasticMethods.GetServerInstanceId, Creds(),
                new VoidMessage(), new Int64ResponseMessage()));

            // A message version the stub doesn't know.
            Assert.Throws<MethodVersion.MethodVersionNotSupportedException>(() => transport.InvokeMethod(
                Server("{0}"), PlasticMethods.GetNewValueIds, Creds(),
                new GetNewValueIdsMessage { Version = 9, User = Creds().User },
                new GetNewValueIdsResponseMessage()));

            // The same transport still serves a normal call after both errors.
            Assert.Equal(new List<uint> { 100, 101, 102 }, GetNewValueIds(transport, "{0}"));
        }

        [Fact]
        public void AClientOfANewerProtocolIsToldTheServersVersion()
        {
            using (TcpClient client = new TcpClient("127.0.0.1", mPort))
            {
                NetworkStream stream = client.GetStream();
                // A raw client announces protocol version 2 without using ClientTransport.
                ClientCapabilitiesMessage.CreateForClient.Create(
                    2, ClientCapabilitiesMessage.BasicClientCapabilities.None,
                    ClientCapabilitiesMessage.ZipOptions.None).Write(new PlasticBinaryWriter(stream));

                // The server answers with a MaxVersionSupportedByServer command byte, then its
                // version, which is 1.
                Assert.Equal((int)NegotiationCommand.Command.MaxVersionSupportedByServer, stream.ReadByte());
                Assert.Equal(1, stream.ReadByte());
            }
        }

        [Fact]
        public void AQueryResultReadsBackADataSetAndBuildsNoOtherType()
        {
            // As plasticd's own runtime settings have it.
            AppContext.SetSwitch("System.Runtime.Serialization.EnableUnsafeBinaryFormatterSerialization", true);
            DataSet dataSet = new DataSet("query");
            dataSet.Tables.Add("result").Columns.Add("name", typeof(string));
            dataSet.Tables[0].Rows.Add("main");

            MemoryStream stream = new MemoryStream();
            PlasticBinaryWriter writer = new PlasticBinaryWriter(stream);
            DataSetSerializer.SerializeDataSet(dataSet, writer);
            MemoryStream other = new MemoryStream();
#pragma warning disable SYSLIB0011
            // A [Serializable] object of another type is formatted to a second stream so it can be
            // sent where a DataSet is expected.
            new BinaryFormatter().Serialize(other, new NotADataSet());
#pragma warning restore SYSLIB0011
            // The bytes are written length-first, after the real DataSet, framing the foreign
            // payload as the next DataSet.
            writer.WriteInt32((int)other.Length);
            writer.WriteBytes(other.ToArray(), 0, (int)other.Length);
            writer.Flush();
            stream.Position = 0;
            PlasticBinaryReader reader = new PlasticBinaryReader(stream);

            // The first read returns the real DataSet, with row 0 of "result" holding "main".
            Assert.Equal("main", DataSetSerializer.DeserializeDataSet(reader).Tables["result"].Rows[0]["name"]);
            // The foreign payload is read back as null.
            Assert.Null(DataSetSerializer.DeserializeDataSet(reader));
            // Built stays 0, so NotADataSet's OnDeserialized never ran and no instance of it was
            // built.
            Assert.Equal(0, NotADataSet.Built);
        }

        [Fact]
        public void AnLz4WriteOfTenMegabytesIsReadBack()
        {
            // A repeating 0..6 byte pattern fills 10 MiB.
            byte[] data = new byte[10 * 1024 * 1024];
            for (int i = 0; i < data.Length; i++)
                data[i] = (byte)(i % 7);
            MemoryStream wire = new MemoryStream();
            // The writer stream is neither flushed nor disposed. The test expects Write alone to
            // have put every byte on the wire.
            new PlasticLz4Stream(wire, FlexibleBufferPool.Shared).Write(data, 0, data.Length);
            wire.Position = 0;

            byte[] read = new byte[data.Length];
            PlasticLz4Stream reader = new PlasticLz4Stream(wire, FlexibleBufferPool.Shared);
            // Read may return fewer bytes than asked, so the loop keeps going until all 10 MiB are
            // in.
            for (int total = 0; total < read.Length; )
                total += reader.Read(read, total, read.Length - total);

            Assert.Equal(data, read);
        }

        [Fact]
        public void AHostPoolCalledAtOnceOpensNoMoreThanItsMaximum()
        {
            // The connection limit is a private static field, shared by every pool in the process,
            // so it is set by reflection.
            FieldInfo max = typeof(ClientConnectionPool).GetField(
                "mMaxOpenConnections", BindingFlags.NonPublic | BindingFlags.Static);
            HostConnectionPool pool = new HostConnectionPool("tcp://pool:8087");
            SlowConnections creator = new SlowConnections();
            Thread[] callers = new Thread[8];
            // The limit is set to 1000 so that filling it takes 999 quick calls plus one more.
            max.SetValue(null, 1000);
            try
            {
                // The 999 connections are never released, so they all stay counted as open.
                for (int i = 0; i < 999; i++)
                    pool.GetConnection(null, creator, 0, false);
                // From here on each creation sleeps 500 ms. This keeps the eight callers racing
                // for the last free place at the same time.
                creator.Slow = true;
                for (int i = 0; i < callers.Length; i++)
                {
                    callers[i] = new Thread(() => pool.GetConnection(null, creator, 0, false));
                    callers[i].Start();
                }
                Thread.Sleep(1500);

                // Only one of the eight callers may create a connection, which brings the total to
                // exactly 1000.
                Assert.Equal(1000, creator.Created);
            }
            finally
            {
                // The limit is restored to int.MaxValue before the pool is closed and the callers
                // are joined.
                max.SetValue(null, int.MaxValue);
                pool.CloseAllConnections();
                foreach (Thread caller in callers)
                    caller?.Join();
            }
        }

        [Fact]
        public void ConnectionsInUseWhenThePoolClosesStillCountTowardsItsMaximum()
        {
            FieldInfo max = typeof(ClientConnectionPool).GetField(
                "mMaxOpenConnections", BindingFlags.NonPublic | BindingFlags.Static);
            HostConnectionPool pool = new HostConnectionPool("tcp://pool:8087");
            SlowConnections creator = new SlowConnections();
            Thread caller = null;
            // A limit of 2 makes the third open connection the one that has to wait.
            max.SetValue(null, 2);
            try
            {
                IClientConnection first = pool.GetConnection(null, creator, 0, false);
                IClientConnection second = pool.GetConnection(null, creator, 0, false);
                // The pool is closed while both connections are still handed out; they are
                // cancelled only afterwards.
                pool.CloseAllConnections();
                pool.CancelConnection(first);
                pool.CancelConnection(second);

                // These two calls return on the test thread, so the cancellations freed both
                // places. The third call is on its own thread so that it can wait.
                pool.GetConnection(null, creator, 0, false);
                pool.GetConnection(null, creator, 0, false);
                caller = new Thread(() => pool.GetConnection(null, creator, 0, false));
                caller.Start();
                Thread.Sleep(500);

                // Four creations: two before the close and two after. The third caller must not
                // create a fifth within 500 ms.
                Assert.Equal(4, creator.Created);
            }
            finally
            {
                max.SetValue(null, int.MaxValue);
                pool.CloseAllConnections();
                caller?.Join();
            }
        }

        [Fact]
        public void ATubeDataLinkGoesToTheRelaysConfiguredPort()
        {
            // Port 0 lets the OS pick a free port for the fake relay. That port is then written
            // into the tube configuration.
            TcpListener relay = new TcpListener(IPAddress.Loopback, 0);
            relay.Start();
            PlasticTubeConfiguration conf = new PlasticTubeConfiguration("tester", "secret", "127.0.0.1");
            conf.Port = ((IPEndPoint)relay.LocalEndpoint).Port;
            // The configuration is set through a static call, so the finally block clears it with
            // null for the tests that follow.
            TubeDataConnection.SetPlasticTubeConfiguration(conf);
            try
            {
                // The relay takes the link and drops it: the TLS handshake then fails.
                Task<TcpClient> accepted = relay.AcceptTcpClientAsync();
                // The accepted link is closed as soon as it arrives.
                accepted.ContinueWith(t => t.Result.Close());

                // Connecting is expected to fail once the relay drops the link. The out host value
                // is not checked.
                Assert.ThrowsAny<Exception>(() => TubeDataConnection.CreateTubeDataConnection(
                    Server("{0}"), 2000, new DnsResolveNameToIp(), out string host));
                // The relay did accept a connection, so the data link went to the configured port,
                // not to the server's own.
                Assert.True(accepted.IsCompletedSuccessfully);
            }
            finally
            {
                TubeDataConnection.SetPlasticTubeConfiguration(null);
                relay.Stop();
            }
        }

        /// <summary>
        /// Counts every connection it creates. When Slow is set, each creation takes 500 ms.
        /// </summary>
        class SlowConnections : IConnectionCreator
        {
            public IClientConnection CreateConnection(
                PlasticServer url, HostConnectionPool pool, int connTimeoutMillisec, bool bCheckSslCertificateRevocation)
            {
                // Interlocked, because several caller threads may create connections at once.
                Interlocked.Increment(ref Created);
                if (Slow)
                    Thread.Sleep(500);
                return new IdleConnection();
            }

            /// <summary>
            /// Volatile, because the test thread sets it while caller threads read it.
            /// </summary>
            internal volatile bool Slow;
            internal int Created;
        }

        /// <summary>
        /// A connection that does nothing and always reports itself alive, so the pool only counts
        /// it.
        /// </summary>
        class IdleConnection : IClientConnection
        {
            public void SetControlTime(DateTime controlTime) { }
            public DateTime GetControlTime() { return DateTime.Now; }
            public bool IsAlive() { return true; }
            public void Release() { }
            public void Cancel() { }
            public void Close() { }
            public long GetSentBytes() { return 0; }
            public long GetRecvBytes() { return 0; }
        }

        /// <summary>
        /// Lets the DataSet test detect whether BinaryFormatter ever built an instance of this
        /// class.
        /// </summary>
        [Serializable]
        class NotADataSet
        {
            [OnDeserialized]
            void OnDeserialized(StreamingContext context)
            {
                // OnDeserialized runs only when an instance is actually deserialized, so Built
                // counts the instances made.
                Built++;
            }

            internal static int Built;
        }

        static ClientTransport NewTransport(bool bLz4)
        {
            // bLz4 decides whether the shared buffer pool is passed or null.
            return ClientTransport.Create(
                new SslSupportedByServer(), new CallContextMsgSupportByServer(),
                bLz4 ? FlexibleBufferPool.Shared : null, false,
                new ClientTransport.ClientSideNegotiateActiveDirectory(),
                new DnsResolveNameToIp(), 5000, null, null);
        }

        PlasticServer Server(string url)
        {
            // {0} becomes the plain endpoint and {1} the SSL endpoint; a scheme in the template is
            // kept as written.
            return PlasticServer.ParseForTesting(string.Format(
                url, "127.0.0.1:" + mPort, "127.0.0.1:" + mSslPort));
        }

        static Credentials Creds()
        {
            return new Credentials(new SEID("tester", false), SEIDWorkingMode.NameWorkingMode);
        }

        static int FreePort()
        {
            // Binding to port 0 makes the OS assign a port. The listener is stopped so the server
            // can take that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // The layer alone, without the key-value store: this handler hands out consecutive ids.
        class KeyValueIds : IKeyValueHandler
        {
            /// <summary>
            /// Returns count consecutive ids from 100: count 3 gives 100, 101, 102.
            /// </summary>
            public List<uint> GetNewValueIds(string organization, string namespaceName, int count, SEID user)
            {
                List<uint> result = new List<uint>();
                for (uint i = 0; i < count; i++)
                    result.Add(100 + i);
                return result;
            }

            /// <summary>
            /// The tests call only GetNewValueIds; every other handler method throws
            /// NotSupportedException.
            /// </summary>
            public List<ValueInfo> GetKeyValues(string o, string n, List<UInt128> k, SEID u) { throw new NotSupportedException(); }
            public DataPacket GetValuesData(string o, string n, List<uint> i, List<ulong> s, SEID u) { throw new NotSupportedException(); }
            public void SetValuesData(string o, string n, DataPacket p, SEID u) { throw new NotSupportedException(); }
            public void SetKeyValues(string o, string n, List<UInt128> k, List<ValueInfo> v, SEID u) { throw new NotSupportedException(); }
            public void DeleteKeys(string o, string n, List<UInt128> k, SEID u) { throw new NotSupportedException(); }
            public void SetKeyValuesWithData(string o, string n, List<UInt128> k, List<int> s, List<ulong> h, DataPacket p, SEID u) { throw new NotSupportedException(); }
            public ValuesInfosWithData GetKeyValuesWithData(string o, string n, List<UInt128> k, SEID u) { throw new NotSupportedException(); }
        }

        readonly int mPort;
        readonly int mSslPort;
        readonly List<RunningSocketBasedServer> mServers;
    }
}
