// Stand-in for one Tencent Cloud Object Storage (COS) bucket's XML API, the calls the storage
// makes: PUT (x-cos-meta-* headers kept), GET, HEAD and DELETE of /<key>, listing by prefix
// (GET /?prefix=&marker=) and deleting several keys (POST /?delete, its Content-MD5 checked).
// Every request must carry the q-sign-algorithm=sha1 Authorization that COS checks, signed with
// the secret key the stand-in was made with; otherwise it answers 403. Objects are kept in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

using IssueTrackerServers;

namespace TencentCosServer
{
    public class TencentCosStandIn : StandInHttpServer
    {
        public TencentCosStandIn(string secretId, string secretKey)
        {
            mSecretId = secretId;
            mSecretKey = Encoding.UTF8.GetBytes(secretKey);
        }

        public List<string> Keys()
        {
            lock (mObjects)
                return mObjects.Keys.ToList();
        }

        // How many requests it refused for their signature.
        public int Refused { get; private set; }

        protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (!IsSigned(request))
            {
                Refused++;
                Reply(response, 403, "application/xml",
                    "<Error><Code>SignatureDoesNotMatch</Code><Message>The signature does not match</Message></Error>");
                return;
            }

            string key = Uri.UnescapeDataString(request.RawUrl.Split('?')[0].Substring(1));

            lock (mObjects)
            {
                if (key.Length == 0)
                {
                    Bucket(request, response);
                    return;
                }

                StoredObject stored;
                switch (request.HttpMethod)
                {
                    case "PUT":
                        mObjects[key] = new StoredObject
                        {
                            Data = Body(request),
                            Meta = request.Headers.AllKeys
                                .Where(h => h.StartsWith(META_PREFIX, StringComparison.OrdinalIgnoreCase))
                                .ToDictionary(h => h.ToLowerInvariant(), h => request.Headers[h])
                        };
                        response.StatusCode = 200;
                        return;
                    case "GET":
                    case "HEAD":
                        if (!mObjects.TryGetValue(key, out stored))
                        {
                            Reply(response, 404, "application/xml", "<Error><Code>NoSuchKey</Code></Error>");
                            return;
                        }
                        foreach (KeyValuePair<string, string> meta in stored.Meta)
                            response.Headers[meta.Key] = meta.Value;
                        response.StatusCode = 200;
                        // The content type is always application/octet-stream and no ETag or
                        // Last-Modified header is sent; the real service returns the content type
                        // given at upload along with those headers.
                        response.ContentType = "application/octet-stream";
                        response.ContentLength64 = stored.Data.Length;
                        if (request.HttpMethod == "GET")
                            response.OutputStream.Write(stored.Data, 0, stored.Data.Length);
                        return;
                    case "DELETE":
                        mObjects.Remove(key);
                        response.StatusCode = 204;
                        return;
                }
            }

            Reply(response, 405, "application/xml", "<Error><Code>MethodNotAllowed</Code></Error>");
        }

        // The bucket's own calls: listing by prefix (a page of keys after the marker) and deleting
        // the keys of a <Delete> document.
        void Bucket(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (request.HttpMethod == "GET")
            {
                var query = System.Web.HttpUtility.ParseQueryString(request.Url.Query);
                string prefix = query["prefix"] ?? string.Empty;
                // Only prefix and marker are read here; max-keys and delimiter are ignored, so
                // pages are always up to 1000 keys and no CommonPrefixes appear, unlike the real
                // listing.
                var keys = mObjects.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal) &&
                    string.CompareOrdinal(k, query["marker"] ?? string.Empty) > 0)
                    .OrderBy(k => k, StringComparer.Ordinal).Take(PAGE_SIZE + 1).ToList();
                bool bTruncated = keys.Count > PAGE_SIZE;
                keys = keys.Take(PAGE_SIZE).ToList();

                // The listing omits elements the real service sends, such as Name, Marker,
                // MaxKeys, and each object's ETag and LastModified.
                Reply(response, 200, "application/xml", new XElement("ListBucketResult",
                    new XElement("Prefix", prefix),
                    new XElement("IsTruncated", bTruncated ? "true" : "false"),
                    bTruncated ? new XElement("NextMarker", keys.Last()) : null,
                    keys.Select(k => new XElement("Contents",
                        new XElement("Key", k), new XElement("Size", mObjects[k].Data.Length)))).ToString());
                return;
            }

            byte[] body = Body(request);
            if (request.HttpMethod != "POST" || request.Url.Query != "?delete" ||
                request.Headers["Content-MD5"] != Convert.ToBase64String(MD5.HashData(body)))
            {
                Reply(response, 400, "application/xml", "<Error><Code>InvalidRequest</Code></Error>");
                return;
            }

            foreach (XElement key in XDocument.Load(new System.IO.MemoryStream(body)).Descendants("Key"))
                mObjects.Remove(key.Value);
            // The answer is an empty DeleteResult; outside quiet mode, the real service lists each
            // deleted key in a Deleted element.
            Reply(response, 200, "application/xml", "<DeleteResult/>");
        }

        // COS's sha1 request signature: the sign key is the HMAC of the key time under the secret
        // key; the signature is the HMAC, under the sign key, of the SHA1 of the method, path, the
        // listed query parameters and the listed headers.
        bool IsSigned(HttpListenerRequest request)
        {
            var auth = System.Web.HttpUtility.ParseQueryString(request.Headers["Authorization"] ?? string.Empty);
            string keyTime = auth["q-key-time"];
            if (auth["q-sign-algorithm"] != "sha1" || auth["q-ak"] != mSecretId || keyTime == null ||
                auth["q-signature"] == null)
                return false;

            string[] times = keyTime.Split(';');
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (times.Length != 2 || long.Parse(times[0]) > now + 60 || long.Parse(times[1]) < now)
                return false;

            var query = System.Web.HttpUtility.ParseQueryString(request.Url.Query);
            string parameters = Join(auth["q-url-param-list"], name => query[name]);
            string headers = Join(auth["q-header-list"], name => name == "host" ? request.Url.Host : request.Headers[name]);

            string formatted = request.HttpMethod.ToLowerInvariant() + "\n" + request.Url.LocalPath + "\n" +
                parameters + "\n" + headers + "\n";
            string toSign = "sha1\n" + keyTime + "\n" + Hex(SHA1.HashData(Encoding.UTF8.GetBytes(formatted))) + "\n";

            byte[] signKey = Encoding.UTF8.GetBytes(Hex(HMACSHA1.HashData(mSecretKey, Encoding.UTF8.GetBytes(keyTime))));
            return Hex(HMACSHA1.HashData(signKey, Encoding.UTF8.GetBytes(toSign))) == auth["q-signature"];
        }

        static byte[] Body(HttpListenerRequest request)
        {
            using (var data = new System.IO.MemoryStream())
            {
                request.InputStream.CopyTo(data);
                return data.ToArray();
            }
        }

        static string Join(string names, Func<string, string> valueOf)
        {
            if (string.IsNullOrEmpty(names))
                return string.Empty;

            return string.Join("&", names.Split(';').Select(name =>
            {
                string value = valueOf(name);
                return name + "=" + (value == null ? string.Empty : Uri.EscapeDataString(value));
            }));
        }

        static string Hex(byte[] bytes)
        {
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }

        class StoredObject
        {
            internal byte[] Data;
            internal Dictionary<string, string> Meta;
        }

        const string META_PREFIX = "x-cos-meta-";
        const int PAGE_SIZE = 1000;

        readonly string mSecretId;
        readonly byte[] mSecretKey;
        readonly Dictionary<string, StoredObject> mObjects = new Dictionary<string, StoredObject>();
    }
}
