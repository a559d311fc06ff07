// Stand-in for Google Cloud Storage's JSON API and its OAuth token endpoint, the calls that the
// storage client library and the storage's HTTP code make: the token for a service account's
// signed assertion (POST /token), resumable and multipart uploads
// (/upload/storage/v1/b/<bucket>/o), object metadata, media (alt=media, also under /download/)
// and delete (/storage/v1/b/<bucket>/o/<name>), and listing by prefix and delimiter. An object's crc32c, when
// sent, is checked against its data. Objects are kept in memory per bucket; only the buckets it
// was made with exist. It makes the service account's key, and only requests with a token it
// issued for an assertion signed with that key, or with such a signed token itself (self-signed
// JWT access), pass.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;

using IssueTrackerServers;
using Newtonsoft.Json.Linq;

namespace GoogleCloudStorageServer
{
    public class GoogleCloudStorageStandIn : StandInHttpServer
    {
        public GoogleCloudStorageStandIn(params string[] buckets)
        {
            foreach (string bucket in buckets)
                mBuckets[bucket] = new SortedDictionary<string, StoredObject>(StringComparer.Ordinal);
        }

        // The key file of the service account this storage knows.
        public string ServiceAccountKeyJson()
        {
            return new JObject(
                new JProperty("type", "service_account"),
                new JProperty("client_email", "jet@stand-in.iam.gserviceaccount.com"),
                new JProperty("private_key", mKey.ExportPkcs8PrivateKeyPem()),
                new JProperty("private_key_id", "key1"),
                new JProperty("token_uri", BaseUrl + "/token")).ToString();
        }

        public List<string> ObjectNames(string bucket)
        {
            lock (mBuckets)
                return mBuckets[bucket].Keys.ToList();
        }

        protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string[] pathAndQuery = request.RawUrl.Split('?', 2);
            string path = pathAndQuery[0];
            var query = HttpUtility.ParseQueryString(pathAndQuery.Length > 1 ? pathAndQuery[1] : string.Empty);

            lock (mBuckets)
            {
                if (path == "/token" && request.HttpMethod == "POST")
                {
                    IssueToken(request, response);
                    return;
                }

                string auth = request.Headers["Authorization"];
                // A token passes for every bucket and method here, with none of the scope or IAM
                // permission checks Google Cloud Storage makes.
                if (auth == null || !auth.StartsWith("Bearer ") ||
                    !(mTokens.Contains(auth.Substring(7)) || IsSignedJwt(auth.Substring(7))))
                {
                    Error(response, 401, "Invalid Credentials");
                    return;
                }

                string[] parts = path.Split('/');
                // ["", ("upload"|"download"), "storage", "v1", "b", bucket, "o", name]
                int start = parts.Length > 1 && (parts[1] == "upload" || parts[1] == "download") ? 2 : 1;
                if (parts.Length < start + 5 || parts[start] != "storage" || parts[start + 2] != "b" || parts[start + 4] != "o")
                {
                    Error(response, 404, "Not Found");
                    return;
                }

                string bucket = Uri.UnescapeDataString(parts[start + 3]);
                SortedDictionary<string, StoredObject> objects;
                if (!mBuckets.TryGetValue(bucket, out objects))
                {
                    Error(response, 404, "The specified bucket does not exist.");
                    return;
                }
                string name = parts.Length > start + 5 ?
                    Uri.UnescapeDataString(string.Join("/", parts.Skip(start + 5))) : null;

                if (parts[1] == "upload")
                {
                    Upload(request, response, query, bucket, objects);
                    return;
                }

                if (name == null)
                {
                    List(response, query, bucket, objects);
                    return;
                }

                StoredObject stored;
                if (!objects.TryGetValue(name, out stored))
                {
                    Error(response, 404, "No such object: " + bucket + "/" + name);
                    return;
                }

                switch (request.HttpMethod)
                {
                    case "GET":
                        if (query["alt"] == "media")
                        {
                            response.StatusCode = 200;
                            response.ContentType = stored.ContentType;
                            response.ContentLength64 = stored.Data.Length;
                            response.OutputStream.Write(stored.Data, 0, stored.Data.Length);
                            return;
                        }
                        Reply(response, 200, "application/json", stored.ToJson(bucket, name).ToString());
                        return;
                    case "DELETE":
                        objects.Remove(name);
                        response.StatusCode = 204;
                        return;
                }

                // PATCH and PUT of an object end here with 405. Google Cloud Storage uses them to
                // update an object's metadata.
                Error(response, 405, "Method not allowed");
            }
        }

        // A jwt-bearer grant: the assertion is a JWT signed with the service account's key.
        void IssueToken(HttpListenerRequest request, HttpListenerResponse response)
        {
            var form = HttpUtility.ParseQueryString(ReadBody(request));
            // Only the jwt-bearer grant is served. Google's token endpoint also takes other
            // grants, such as refresh_token.
            if (form["grant_type"] != "urn:ietf:params:oauth:grant-type:jwt-bearer" ||
                !IsSignedJwt(form["assertion"] ?? string.Empty))
            {
                Reply(response, 400, "application/json", "{\"error\":\"invalid_grant\"}");
                return;
            }

            string token = Guid.NewGuid().ToString("N");
            // Issued tokens are kept for the life of the server and never expire here, though
            // expires_in announces an hour.
            mTokens.Add(token);
            Reply(response, 200, "application/json", new JObject(
                new JProperty("access_token", token),
                new JProperty("expires_in", 3600),
                new JProperty("token_type", "Bearer")).ToString());
        }

        // RS256 with the service account's key, not expired.
        bool IsSignedJwt(string jwt)
        {
            string[] parts = jwt.Split('.');
            if (parts.Length != 3)
                return false;

            bool bSigned = mKey.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]),
                Base64Url(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Only the signature and exp are checked. Google's token endpoint also checks claims
            // such as iss, aud and iat.
            return bSigned && (long)JObject.Parse(Encoding.UTF8.GetString(Base64Url(parts[1])))["exp"] >
                DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        static byte[] Base64Url(string text)
        {
            string base64 = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }

        void Upload(
            HttpListenerRequest request, HttpListenerResponse response,
            System.Collections.Specialized.NameValueCollection query, string bucket,
            SortedDictionary<string, StoredObject> objects)
        {
            string uploadId = query["upload_id"];
            if (uploadId != null)
            {
                ContinueResumable(request, response, uploadId, bucket, objects);
                return;
            }

            byte[] body = ReadAll(request);
            JObject metadata;
            byte[] data = new byte[0];

            switch (query["uploadType"])
            {
                case "resumable":
                    metadata = body.Length > 0 ? JObject.Parse(Encoding.UTF8.GetString(body)) : new JObject();
                    uploadId = Guid.NewGuid().ToString("N");
                    mPendingUploads[uploadId] = new PendingUpload
                    {
                        Name = (string)metadata["name"] ?? query["name"], Metadata = metadata
                    };
                    response.Headers["Location"] = BaseUrl + request.RawUrl + "&upload_id=" + uploadId;
                    Reply(response, 200, "application/json", string.Empty);
                    return;
                case "multipart":
                    List<byte[]> partsOfBody = MultipartParts(request.ContentType, body);
                    metadata = JObject.Parse(Encoding.UTF8.GetString(partsOfBody[0]));
                    data = partsOfBody[1];
                    break;
                case "media":
                    metadata = new JObject();
                    data = body;
                    break;
                default:
                    Error(response, 400, "Unknown upload type");
                    return;
            }

            // A crc32c given with the object must match the data received.
            if (metadata["crc32c"] != null && (string)metadata["crc32c"] != Crc32C(data))
            {
                Error(response, 400, "Provided CRC32C \"" + metadata["crc32c"] + "\" doesn't match calculated CRC32C");
                return;
            }

            string name = (string)metadata["name"] ?? query["name"];
            Store(response, bucket, objects, name, metadata, data);
        }

        void ContinueResumable(
            HttpListenerRequest request, HttpListenerResponse response, string uploadId,
            string bucket, SortedDictionary<string, StoredObject> objects)
        {
            PendingUpload pending;
            if (!mPendingUploads.TryGetValue(uploadId, out pending))
            {
                Error(response, 404, "No such upload");
                return;
            }

            byte[] chunk = ReadAll(request);
            // "bytes <first>-<last>/<total or *>" or "bytes */<total>"
            string range = (request.Headers["Content-Range"] ?? "bytes */*").Substring(6);
            string[] rangeAndTotal = range.Split('/');
            if (rangeAndTotal[0] != "*")
            {
                long first = long.Parse(rangeAndTotal[0].Split('-')[0]);
                if (first != pending.Data.Length)
                {
                    Error(response, 400, "Chunk out of order");
                    return;
                }
                pending.Data.Write(chunk, 0, chunk.Length);
            }

            if (rangeAndTotal[1] == "*" || long.Parse(rangeAndTotal[1]) > pending.Data.Length)
            {
                response.StatusCode = 308;
                if (pending.Data.Length > 0)
                    response.Headers["Range"] = "bytes=0-" + (pending.Data.Length - 1);
                return;
            }

            mPendingUploads.Remove(uploadId);
            Store(response, bucket, objects, pending.Name, pending.Metadata, pending.Data.ToArray());
        }

        void Store(
            HttpListenerResponse response, string bucket,
            SortedDictionary<string, StoredObject> objects, string name, JObject metadata, byte[] data)
        {
            StoredObject stored = new StoredObject
            {
                Data = data,
                ContentType = (string)metadata["contentType"] ?? "application/octet-stream",
                Metadata = metadata["metadata"] as JObject ?? new JObject()
            };
            objects[name] = stored;
            Reply(response, 200, "application/json", stored.ToJson(bucket, name).ToString());
        }

        void List(
            HttpListenerResponse response, System.Collections.Specialized.NameValueCollection query,
            string bucket, SortedDictionary<string, StoredObject> objects)
        {
            string prefix = query["prefix"] ?? string.Empty;
            string pageToken = query["pageToken"];

            string delimiter = query["delimiter"];

            // With a delimiter, the names holding it past the prefix are folded into their
            // "folder" prefixes (up to and including the delimiter), listed apart from the items.
            var matching = objects.Keys.Where(n => n.StartsWith(prefix, StringComparison.Ordinal) &&
                (pageToken == null || string.CompareOrdinal(n, pageToken) >= 0));
            // maxResults is ignored and prefixes are not paged: each page lists every folder
            // prefix at or past the page token. Google counts items and prefixes together toward a
            // page of at most maxResults entries.
            var prefixes = string.IsNullOrEmpty(delimiter) ? new List<string>() : matching
                .Where(n => n.IndexOf(delimiter, prefix.Length, StringComparison.Ordinal) >= 0)
                .Select(n => n.Substring(0, n.IndexOf(delimiter, prefix.Length, StringComparison.Ordinal) + delimiter.Length))
                .Distinct().ToList();
            var names = matching.Where(n => string.IsNullOrEmpty(delimiter) ||
                n.IndexOf(delimiter, prefix.Length, StringComparison.Ordinal) < 0).Take(PAGE_SIZE + 1).ToList();

            JObject result = new JObject(new JProperty("kind", "storage#objects"));
            if (prefixes.Count > 0)
                result["prefixes"] = new JArray(prefixes);
            if (names.Count > 0)
                result["items"] = new JArray(names.Take(PAGE_SIZE).Select(n => objects[n].ToJson(bucket, n)));
            if (names.Count > PAGE_SIZE)
                result["nextPageToken"] = names[PAGE_SIZE];

            Reply(response, 200, "application/json", result.ToString());
        }

        // CRC32C (Castagnoli, reflected polynomial 0x82F63B78), big-endian, in base64.
        static string Crc32C(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0x82F63B78 : crc >> 1;
            }
            crc ^= 0xFFFFFFFF;
            return Convert.ToBase64String(new[] { (byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc });
        }

        static List<byte[]> MultipartParts(string contentType, byte[] body)
        {
            string boundary = "--" + contentType.Split("boundary=")[1].Trim('"');
            string text = Encoding.Latin1.GetString(body);
            return text.Split(boundary)
                .Where(p => p.Contains("\r\n\r\n"))
                .Select(p =>
                {
                    string content = p.Substring(p.IndexOf("\r\n\r\n") + 4);
                    return Encoding.Latin1.GetBytes(content.EndsWith("\r\n") ? content[..^2] : content);
                })
                .ToList();
        }

        // The client libraries gzip the bodies they send.
        static byte[] ReadAll(HttpListenerRequest request)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                Stream body = request.Headers["Content-Encoding"] == "gzip" ?
                    new System.IO.Compression.GZipStream(request.InputStream, System.IO.Compression.CompressionMode.Decompress) :
                    request.InputStream;
                body.CopyTo(memory);
                return memory.ToArray();
            }
        }

        static void Error(HttpListenerResponse response, int code, string message)
        {
            Reply(response, code, "application/json", new JObject(new JProperty("error", new JObject(
                new JProperty("code", code),
                new JProperty("message", message),
                new JProperty("errors", new JArray(new JObject(
                    new JProperty("message", message), new JProperty("domain", "global"))))))).ToString());
        }

        class StoredObject
        {
            internal byte[] Data;
            internal string ContentType;
            internal JObject Metadata;

            internal JObject ToJson(string bucket, string name)
            {
                // The resource lacks fields Google Cloud Storage returns, such as generation,
                // md5Hash, crc32c and the creation and update times.
                return new JObject(
                    new JProperty("kind", "storage#object"),
                    new JProperty("id", bucket + "/" + name),
                    new JProperty("name", name),
                    new JProperty("bucket", bucket),
                    new JProperty("size", Data.Length.ToString()),
                    new JProperty("contentType", ContentType),
                    new JProperty("metadata", Metadata));
            }
        }

        class PendingUpload
        {
            internal string Name;
            internal JObject Metadata;
            internal MemoryStream Data = new MemoryStream();
        }

        const int PAGE_SIZE = 1000;

        readonly Dictionary<string, SortedDictionary<string, StoredObject>> mBuckets =
            new Dictionary<string, SortedDictionary<string, StoredObject>>();
        readonly Dictionary<string, PendingUpload> mPendingUploads = new Dictionary<string, PendingUpload>();
        readonly HashSet<string> mTokens = new HashSet<string>();
        readonly RSA mKey = RSA.Create(2048);
    }
}
