// Stands in for the Remote type of the LibGit2Sharp build the code was written against: a git
// server fetched from over smart HTTP(S) or git://, with the negotiation callbacks that build
// carried. The served LibGit2Sharp package has a Remote of its own (a remote configured in a
// repository, without these members or a public constructor); this one, built with the project,
// takes its place. The pack is read with the pkt-line and side-band code of GitServer and indexed
// with GitPackIndexer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;

namespace LibGit2Sharp
{
    public enum RemoteDirection
    {
        FetchFromRemote,
        PushToRemote
    }

    public enum Channel
    {
        Data = 1,
        Stderr = 2,
        Error = 3
    }

    public class ProgressEventArgs : EventArgs
    {
        public Channel Channel { get; private set; }
        public byte[] Data { get; private set; }

        public ProgressEventArgs(Channel channel, byte[] data)
        {
            Channel = channel;
            Data = data;
        }
    }

    public class InvalidCredentialsException : LibGit2SharpException
    {
        public InvalidCredentialsException(string message) : base(message) { }
    }

    public class RemoteTransferStats
    {
        public long TotalObjectCount;
        public long ReceivedObjectCount;
    }

    public delegate List<ObjectId> RequestCommitsHandler(object sender);

    public delegate bool LookupHandler(object sender, ObjectId id);

    public class Remote
    {
        public Remote(string url, string[] refSpecs)
        {
            mUrl = url.TrimEnd('/');
            mRefSpecs = refSpecs;
        }

        public ICredentials Credentials { get; set; }

        public event EventHandler<ProgressEventArgs> Progress;
        public event RequestCommitsHandler RequestCommits;
        public event LookupHandler Lookup;

        public IEnumerable<PktRef> Refs { get { return mRefs; } }

        /// <summary>
        /// The names of the advertised references that the refspecs' sources match.
        /// </summary>
        public IEnumerable<string> MatchingRefs
        {
            get
            {
                foreach (PktRef reference in mRefs)
                {
                    if (reference.Name.EndsWith("^{}"))
                        continue;

                    if (MatchesAnyRefSpec(reference.Name))
                        yield return reference.Name;
                }
            }
        }

        public RemoteTransferStats Stats { get { return mStats; } }

        public long TotalBytes { get; private set; }
        public long Bytes { get; private set; }

        /// <summary>
        /// True when a matching reference points at an object the caller does not have.
        /// </summary>
        public bool NeedsPack
        {
            get { return GetWants().Count > 0; }
        }

        public void Connect(RemoteDirection direction)
        {
            // Only fetching is done here, so pushing throws, while libgit2 can also push to a
            // remote.
            if (direction != RemoteDirection.FetchFromRemote)
                throw new NotSupportedException("Only fetching from a git remote is supported");

            mRefs.Clear();

            if (IsHttp())
            {
                HttpResponseMessage response = Send(new HttpRequestMessage(
                    HttpMethod.Get, mUrl + "/info/refs?service=" + GitRequest.UPLOAD_PACK));

                using (Stream stream = response.Content.ReadAsStream())
                {
                    string serviceLine = GitServer.PktLine.Read(stream);
                    if (serviceLine == null || !serviceLine.StartsWith("# service="))
                        throw new LibGit2SharpException(string.Format(
                            "'{0}' is not a smart git HTTP server", mUrl));

                    // The flush after the service line.
                    GitServer.PktLine.Read(stream);
                    ReadAdvertisement(stream);
                }
                return;
            }

            Uri uri = new Uri(mUrl);
            if (uri.Scheme != "git")
                throw new NotSupportedException(string.Format(
                    "The git protocol of '{0}' is not supported", mUrl));

            mTcpClient = new TcpClient(uri.Host, uri.Port == -1 ? GIT_PORT : uri.Port);
            mTcpStream = mTcpClient.GetStream();
            GitServer.PktLine.Write(mTcpStream, string.Format(
                "{0} {1}\0host={2}\0", GitRequest.UPLOAD_PACK, uri.AbsolutePath, uri.Host));
            ReadAdvertisement(mTcpStream);
        }

        public void Disconnect()
        {
            if (mTcpClient == null)
                return;

            mTcpStream.Dispose();
            mTcpClient.Dispose();
            mTcpStream = null;
            mTcpClient = null;
        }

        /// <summary>
        /// Fetches the objects of the matching references the caller lacks into a pack and its
        /// index under folder.
        /// </summary>
        public void Download(string folder)
        {
            List<ObjectId> wants = GetWants();
            if (wants.Count == 0)
                return;

            Directory.CreateDirectory(folder);

            byte[] request = BuildFetchRequest(wants);

            if (IsHttp())
            {
                HttpRequestMessage message = new HttpRequestMessage(
                    HttpMethod.Post, mUrl + "/" + GitRequest.UPLOAD_PACK);
                message.Content = new ByteArrayContent(request);
                message.Content.Headers.ContentType = new MediaTypeHeaderValue(
                    "application/x-" + GitRequest.UPLOAD_PACK + "-request");

                HttpResponseMessage response = Send(message);
                using (Stream stream = response.Content.ReadAsStream())
                    ReceivePack(stream, folder);
                return;
            }

            if (mTcpStream == null)
                throw new InvalidOperationException("The remote is not connected");

            mTcpStream.Write(request, 0, request.Length);
            mTcpStream.Flush();
            ReceivePack(mTcpStream, folder);
        }

        List<ObjectId> GetWants()
        {
            List<ObjectId> result = new List<ObjectId>();
            HashSet<string> names = new HashSet<string>(MatchingRefs);
            HashSet<string> added = new HashSet<string>();

            foreach (PktRef reference in mRefs)
            {
                if (!names.Contains(reference.Name) || !added.Add(reference.Id.Sha))
                    continue;

                if (Lookup != null && Lookup(this, reference.Id))
                    continue;

                result.Add(reference.Id);
            }

            return result;
        }

        byte[] BuildFetchRequest(List<ObjectId> wants)
        {
            MemoryStream request = new MemoryStream();

            for (int i = 0; i < wants.Count; i++)
            {
                string line = "want " + wants[i].Sha;
                if (i == 0)
                    line += " " + FETCH_CAPABILITIES;
                GitServer.PktLine.Write(request, line + "\n");
            }

            GitServer.PktLine.WriteFlush(request);

            List<ObjectId> haves = RequestCommits != null ? RequestCommits(this) : null;
            if (haves != null)
            {
                foreach (ObjectId have in haves)
                    GitServer.PktLine.Write(request, "have " + have.Sha + "\n");
            }

            GitServer.PktLine.Write(request, "done\n");
            return request.ToArray();
        }

        void ReceivePack(Stream stream, string folder)
        {
            // The ACK or NAK that ends the negotiation comes before the pack.
            string line;
            while (true)
            {
                if (!GitServer.PktLine.TryRead(stream, out line))
                    throw new LibGit2SharpException("The git server closed the connection before the pack");

                if (line == null)
                    continue;

                if (line.StartsWith("ERR "))
                    throw new LibGit2SharpException(line.Substring(4).TrimEnd('\n'));

                if (line.StartsWith("NAK") || line.StartsWith("ACK "))
                    break;
            }

            SideBandStream packStream = new SideBandStream(stream, this);
            GitPackIndexer.ReceiveAndIndex(packStream, folder, delegate(long total, long received)
            {
                mStats.TotalObjectCount = total;
                mStats.ReceivedObjectCount = received;
            });
        }

        void OnProgress(Channel channel, byte[] data)
        {
            if (channel == Channel.Error)
                throw new LibGit2SharpException(Encoding.UTF8.GetString(data));

            EventHandler<ProgressEventArgs> handler = Progress;
            if (handler != null)
                handler(this, new ProgressEventArgs(channel, data));
        }

        HttpResponseMessage Send(HttpRequestMessage request)
        {
            NetworkCredential credential = Credentials == null ?
                null : Credentials.GetCredential(new Uri(mUrl), "Basic");

            if (credential != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(
                        credential.UserName + ":" + credential.Password)));
            }

            HttpResponseMessage response = mHttpClient.Send(request);

            if (response.StatusCode == HttpStatusCode.Unauthorized ||
                response.StatusCode == HttpStatusCode.Forbidden)
                throw new InvalidCredentialsException(string.Format(
                    "The git server '{0}' refused the credentials", mUrl));

            response.EnsureSuccessStatusCode();
            return response;
        }

        void ReadAdvertisement(Stream stream)
        {
            string line;
            while ((line = GitServer.PktLine.Read(stream)) != null)
            {
                line = line.TrimEnd('\n');

                if (line.StartsWith("ERR "))
                    throw new LibGit2SharpException(line.Substring(4));

                int nul = line.IndexOf('\0');
                if (nul != -1)
                    line = line.Substring(0, nul);

                int space = line.IndexOf(' ');
                if (space != 40)
                    continue;

                string name = line.Substring(space + 1);
                if (name == "capabilities^{}")
                    continue;

                mRefs.Add(new PktRef(new ObjectId(line.Substring(0, space)), name));
            }
        }

        bool MatchesAnyRefSpec(string name)
        {
            foreach (string refSpec in mRefSpecs)
            {
                string source = refSpec.TrimStart('+');
                int colon = source.IndexOf(':');
                if (colon != -1)
                    source = source.Substring(0, colon);

                if (source.EndsWith("*"))
                {
                    if (name.StartsWith(source.Substring(0, source.Length - 1), StringComparison.Ordinal))
                        return true;
                    continue;
                }

                if (name == source)
                    return true;
            }

            return false;
        }

        bool IsHttp()
        {
            return mUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                mUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The pack as it comes in side-band 1; side-band 2 and 3 go to the progress.
        /// </summary>
        class SideBandStream : Stream
        {
            internal SideBandStream(Stream input, Remote remote)
            {
                mInput = input;
                mRemote = remote;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                while (mPending == null || mPendingPos == mPending.Length)
                {
                    if (mFinished)
                        return 0;

                    byte[] lengthBytes = ReadExactly(4);
                    if (lengthBytes == null)
                    {
                        mFinished = true;
                        return 0;
                    }

                    int length = Convert.ToInt32(Encoding.ASCII.GetString(lengthBytes), 16);
                    if (length == 0)
                    {
                        mFinished = true;
                        return 0;
                    }

                    byte[] packet = ReadExactly(length - 4);
                    if (packet == null || packet.Length == 0)
                        throw new EndOfStreamException("The git server ended the pack early");

                    byte[] payload = new byte[packet.Length - 1];
                    Buffer.BlockCopy(packet, 1, payload, 0, payload.Length);

                    if (packet[0] == (byte)Channel.Data)
                    {
                        mPending = payload;
                        mPendingPos = 0;
                        continue;
                    }

                    mRemote.OnProgress((Channel)packet[0], payload);
                }

                int toCopy = Math.Min(count, mPending.Length - mPendingPos);
                Buffer.BlockCopy(mPending, mPendingPos, buffer, offset, toCopy);
                mPendingPos += toCopy;
                return toCopy;
            }

            byte[] ReadExactly(int count)
            {
                byte[] result = new byte[count];
                int offset = 0;
                while (offset < count)
                {
                    int read = mInput.Read(result, offset, count - offset);
                    if (read <= 0)
                        return null;
                    offset += read;
                }
                return result;
            }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position
            {
                get { throw new NotSupportedException(); }
                set { throw new NotSupportedException(); }
            }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }

            readonly Stream mInput;
            readonly Remote mRemote;
            byte[] mPending;
            int mPendingPos;
            bool mFinished;
        }

        readonly string mUrl;
        readonly string[] mRefSpecs;
        readonly List<PktRef> mRefs = new List<PktRef>();
        readonly RemoteTransferStats mStats = new RemoteTransferStats();
        readonly HttpClient mHttpClient = new HttpClient();

        TcpClient mTcpClient;
        NetworkStream mTcpStream;

        const int GIT_PORT = 9418;
        const string FETCH_CAPABILITIES = "side-band-64k ofs-delta agent=git/sync";
    }
}
