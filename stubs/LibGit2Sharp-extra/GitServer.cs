// Stands in for the GitServer type of the LibGit2Sharp build the code was written against, which
// the served LibGit2Sharp package does not have: the server side of the git pack protocol
// (upload-pack for fetch and clone, receive-pack for push), over the git:// protocol and over
// smart HTTP. The repository itself is reached through the IRepositoryProxy that the
// LookupRepository delegate hands back; pushed packs are indexed with the served package's
// native libgit2 (see GitPackIndexer).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LibGit2Sharp
{
    public static class GitServer
    {
        /// <summary>
        /// git:// protocol: the first line names the service, the repository and the host, e.g.
        /// "git-upload-pack /myrep\0host=server\0".
        /// </summary>
        public static void Serve(Stream input, Stream output, LookupRepository lookup)
        {
            string request = PktLine.Read(input);
            if (request == null)
                return;

            string[] parts = request.Split('\0');
            int space = parts[0].IndexOf(' ');
            if (space == -1)
            {
                PktLine.Write(output, "ERR invalid request\n");
                return;
            }

            string service = parts[0].Substring(0, space);
            string path = parts[0].Substring(space + 1).TrimEnd('\n');
            string host = null;
            if (parts.Length > 1 && parts[1].StartsWith("host="))
                host = parts[1].Substring("host=".Length);

            GitServerMode mode;
            if (service == GitRequest.UPLOAD_PACK)
                mode = GitServerMode.UploadPack;
            else if (service == GitRequest.RECEIVE_PACK)
                mode = GitServerMode.ReceivePack;
            else
            {
                PktLine.Write(output, "ERR unsupported service " + service + "\n");
                return;
            }

            IRepositoryProxy proxy;
            try
            {
                proxy = lookup(path, mode, host);
            }
            catch (Exception ex)
            {
                PktLine.Write(output, "ERR " + ex.Message + "\n");
                throw;
            }

            if (mode == GitServerMode.UploadPack)
                UploadPack(input, output, proxy, true, false);
            else
                ReceivePack(input, output, proxy, true, false);

            output.Flush();
        }

        /// <summary>
        /// Smart HTTP: a GET of info/refs is the reference advertisement; a POST to
        /// git-upload-pack or git-receive-pack is one stateless round of the service.
        /// </summary>
        public static void ServeRPC(
            Stream input,
            Stream output,
            LookupRepository lookup,
            Action<string> setContentType,
            string verb,
            string query,
            string host)
        {
            GitRequest request = GitRequest.FromUrl(verb, query, host);
            string service = request.Mode == GitServerMode.UploadPack ?
                GitRequest.UPLOAD_PACK : GitRequest.RECEIVE_PACK;

            IRepositoryProxy proxy = lookup(request.Repo, request.Mode, host);

            if (request.IsAdvertisement)
            {
                setContentType("application/x-" + service + "-advertisement");
                PktLine.Write(output, "# service=" + service + "\n");
                PktLine.WriteFlush(output);
            }
            else
            {
                setContentType("application/x-" + service + "-result");
            }

            if (request.Mode == GitServerMode.UploadPack)
                UploadPack(input, output, proxy, request.IsAdvertisement, true);
            else
                ReceivePack(input, output, proxy, request.IsAdvertisement, true);

            output.Flush();
        }

        static void UploadPack(
            Stream input, Stream output, IRepositoryProxy proxy, bool bAdvertise, bool bStateless)
        {
            if (bAdvertise)
            {
                AdvertiseReferences(output, proxy.ListReferences(), UPLOAD_PACK_CAPABILITIES);

                if (bStateless)
                    return;
            }

            List<ObjectId> wants = new List<ObjectId>();
            HashSet<string> capabilities = new HashSet<string>();

            string line;
            while ((line = PktLine.Read(input)) != null)
            {
                // Only want lines are kept, unlike git's upload-pack, which also honors shallow
                // and deepen lines; no shallow capability is advertised here, so clients should
                // not send them.
                if (!line.StartsWith("want "))
                    continue;

                string[] fields = line.TrimEnd('\n').Split(' ');
                wants.Add(new ObjectId(fields[1]));
                for (int i = 2; i < fields.Length; i++)
                    capabilities.Add(fields[i]);
            }

            if (wants.Count == 0)
                return;

            List<ObjectId> common = new List<ObjectId>();
            bool bAcked = false;

            while (true)
            {
                if (!PktLine.TryRead(input, out line))
                    return;

                if (line == null)
                {
                    // End of a round of haves.
                    if (!bAcked)
                        PktLine.Write(output, "NAK\n");

                    if (bStateless)
                        return;

                    continue;
                }

                line = line.TrimEnd('\n');

                if (line == "done")
                    break;

                if (!line.StartsWith("have "))
                    continue;

                ObjectId have = new ObjectId(line.Substring("have ".Length));
                if (!proxy.LookupCommit(have))
                    continue;

                common.Add(have);

                if (bAcked)
                    continue;

                PktLine.Write(output, "ACK " + have.Sha + "\n");
                bAcked = true;
            }

            if (!bAcked)
                PktLine.Write(output, "NAK\n");

            int band = capabilities.Contains("side-band-64k") ? LARGE_BAND :
                capabilities.Contains("side-band") ? SMALL_BAND : 0;
            bool bProgress = band != 0 && !capabilities.Contains("no-progress");

            // The progress comes from another thread; once the pack is ready no more is sent.
            object progressLock = new object();
            PackBuilderProgress progress = delegate(string message)
            {
                lock (progressLock)
                {
                    if (!bProgress)
                        return;

                    byte[] data = Encoding.UTF8.GetBytes(message);
                    PktLine.WriteBand(output, 2, data, 0, data.Length);
                }
            };

            string packFile;
            try
            {
                packFile = proxy.GetPackFile(wants, common, progress);
            }
            finally
            {
                lock (progressLock)
                    bProgress = false;
            }

            try
            {
                SendPack(output, packFile, band);
            }
            finally
            {
                File.Delete(packFile);
            }
        }

        static void SendPack(Stream output, string packFile, int band)
        {
            byte[] buffer = new byte[band == 0 ? 65536 : band];

            using (FileStream pack = new FileStream(packFile, FileMode.Open, FileAccess.Read))
            {
                int read;
                while ((read = pack.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (band == 0)
                        output.Write(buffer, 0, read);
                    else
                        PktLine.WriteBand(output, 1, buffer, 0, read);
                }
            }

            if (band != 0)
                PktLine.WriteFlush(output);
        }

        static void ReceivePack(
            Stream input, Stream output, IRepositoryProxy proxy, bool bAdvertise, bool bStateless)
        {
            if (bAdvertise)
            {
                AdvertiseReferences(output, proxy.ListReferences(), RECEIVE_PACK_CAPABILITIES);

                if (bStateless)
                    return;
            }
            else
            {
                // A stateless POST comes without the advertisement the GET gave, so the references
                // are listed here: the proxy checks the push against them.
                proxy.ListReferences();
            }

            List<PktCommand> commands = new List<PktCommand>();
            HashSet<string> capabilities = new HashSet<string>();

            string line;
            while ((line = PktLine.Read(input)) != null)
            {
                string[] commandAndCaps = line.TrimEnd('\n').Split('\0');
                if (commandAndCaps.Length > 1)
                {
                    foreach (string capability in commandAndCaps[1].Split(' '))
                        capabilities.Add(capability);
                }

                string[] fields = commandAndCaps[0].Split(' ');
                if (fields.Length != 3)
                    continue;

                PktCommand command = new PktCommand();
                command.Old = new ObjectId(fields[0]);
                command.New = new ObjectId(fields[1]);
                command.Refname = fields[2];
                commands.Add(command);
            }

            if (commands.Count == 0)
                return;

            List<PktCommand> updates = new List<PktCommand>();
            List<CommandResult> results = new List<CommandResult>();
            foreach (PktCommand command in commands)
            {
                // Deletions are refused here, unlike git's receive-pack, which deletes the
                // reference and advertises delete-refs so clients may ask for it.
                if (command.New.Equals(ObjectId.Zero))
                {
                    results.Add(new CommandResult
                    {
                        Ok = false,
                        Error = "deleting references is not supported",
                        Refname = command.Refname
                    });
                    continue;
                }

                updates.Add(command);
            }

            string unpackStatus = "ok";
            if (updates.Count > 0)
            {
                string packFolder = Path.Combine(
                    Path.GetTempPath(), "gitpush-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(packFolder);

                try
                {
                    string idxPath = GitPackIndexer.ReceiveAndIndex(input, packFolder);
                    results.InsertRange(0, proxy.Commands(updates, idxPath));
                }
                catch (Exception ex)
                {
                    unpackStatus = ex.Message.Replace('\n', ' ');
                    foreach (PktCommand command in updates)
                    {
                        results.Add(new CommandResult
                        {
                            Ok = false,
                            Error = unpackStatus,
                            Refname = command.Refname
                        });
                    }
                }
                finally
                {
                    DeleteFolderIfEmpty(packFolder);
                }
            }

            if (!capabilities.Contains("report-status"))
                return;

            PktLine.Write(output, "unpack " + unpackStatus + "\n");
            foreach (CommandResult result in results)
            {
                if (result.Ok)
                    PktLine.Write(output, "ok " + result.Refname + "\n");
                else
                    PktLine.Write(output, "ng " + result.Refname + " " + result.Error + "\n");
            }
            PktLine.WriteFlush(output);
        }

        static void AdvertiseReferences(
            Stream output,
            IEnumerable<KeyValuePair<ObjectId, string>> references,
            string capabilities)
        {
            bool bFirst = true;
            foreach (KeyValuePair<ObjectId, string> reference in references)
            {
                string line = reference.Key.Sha + " " + reference.Value;
                if (bFirst)
                    line += "\0" + capabilities;

                PktLine.Write(output, line + "\n");
                bFirst = false;
            }

            if (bFirst)
                PktLine.Write(output, ObjectId.Zero.Sha + " capabilities^{}\0" + capabilities + "\n");

            PktLine.WriteFlush(output);
        }

        static void DeleteFolderIfEmpty(string folder)
        {
            try
            {
                if (Directory.Exists(folder) && Directory.GetFileSystemEntries(folder).Length == 0)
                    Directory.Delete(folder);
            }
            catch (IOException)
            {
            }
        }

        const int LARGE_BAND = 65515;
        const int SMALL_BAND = 995;

        const string UPLOAD_PACK_CAPABILITIES = "side-band-64k side-band no-progress agent=git/server";
        const string RECEIVE_PACK_CAPABILITIES = "report-status no-thin agent=git/server";

        /// <summary>
        /// pkt-line framing: four hex digits with the length of the line, those four included;
        /// "0000" is the flush packet.
        /// </summary>
        internal static class PktLine
        {
            internal static string Read(Stream input)
            {
                string line;
                if (!TryRead(input, out line))
                    return null;

                return line;
            }

            /// <summary>
            /// False at the end of the stream; true with a null line for a flush packet.
            /// </summary>
            internal static bool TryRead(Stream input, out string line)
            {
                line = null;

                byte[] lengthBytes = new byte[4];
                if (!ReadFully(input, lengthBytes, 4))
                    return false;

                int length = Convert.ToInt32(Encoding.ASCII.GetString(lengthBytes), 16);
                if (length == 0)
                    return true;

                byte[] data = new byte[length - 4];
                if (!ReadFully(input, data, data.Length))
                    return false;

                line = Encoding.UTF8.GetString(data);
                return true;
            }

            internal static void Write(Stream output, string line)
            {
                byte[] data = Encoding.UTF8.GetBytes(line);
                WriteLength(output, data.Length + 4);
                output.Write(data, 0, data.Length);
            }

            internal static void WriteBand(Stream output, byte band, byte[] data, int offset, int count)
            {
                WriteLength(output, count + 5);
                output.WriteByte(band);
                output.Write(data, offset, count);
            }

            internal static void WriteFlush(Stream output)
            {
                output.Write(Encoding.ASCII.GetBytes("0000"), 0, 4);
                output.Flush();
            }

            static void WriteLength(Stream output, int length)
            {
                output.Write(Encoding.ASCII.GetBytes(length.ToString("x4")), 0, 4);
            }

            static bool ReadFully(Stream input, byte[] buffer, int count)
            {
                int offset = 0;
                while (offset < count)
                {
                    int read = input.Read(buffer, offset, count - offset);
                    if (read <= 0)
                        return false;
                    offset += read;
                }

                return true;
            }
        }
    }
}
