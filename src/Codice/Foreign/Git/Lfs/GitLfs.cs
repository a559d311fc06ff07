/*
 * Moves large-file contents between local paths and a Git LFS server. The constructor picks a
 * batch endpoint and an Authorization value. For ssh URLs it gets both by running ssh
 * git-lfs-authenticate; otherwise it builds a Basic token and an https batch URL, which
 * UpdateGitLfsConfigUrl may later replace. DownloadBlobs and UploadBlobs post the requests in
 * groups of 100 and gather every returned object. They then map each object back to its path by
 * oid and run the per-object download, upload and verify actions. The batch call and each storage
 * action run inside retry loops with growing pauses, and ssh credentials are fetched again once
 * their expiry time has passed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

using Newtonsoft.Json;

using Codice.Utils.Buffers;
using Codice.LogWrapper;

namespace Codice.Foreign.Git.Lfs
{
    public class GitLfs
    {
        /// <summary>
        /// Timeout for the batch POST and the verify POST; blob downloads and uploads use
        /// GetTimeoutMillisecondsFromSize instead.
        /// </summary>
        static readonly int mDefaultTimeoutMilliseconds = 5000;

        public enum CommandType
        {
            Pull = 0,
            Push = 1,
        }

        /// <summary>
        /// Upper bound on objects per batch POST. It is also reused as the 100-second timeout floor
        /// and as an argument to the buffer pool.
        /// </summary>
        const int BULK_MAX_SIZE = 100;
        /// <summary>
        /// Counts retries after the first failure, so an action is tried up to 6 times with pauses
        /// of 200, 400, 600, 800 and 1000 ms, about 3 s in all.
        /// </summary>
        const int MAX_RETRIES = 5;
        const string USER_AGENT = "gitsync";
        const string sshUrlPrefix = "git@";
        const string expectedSshFormat = "git@server:user/repository";

        readonly string mRepoUrl;
        readonly CommandType mCommandType;
        /// <summary>
        /// The constructor sets this, UpdateGitLfsConfigUrl replaces it, and every ssh credential
        /// refresh overwrites it with the href it returns.
        /// </summary>
        string mGitLfsUrl;
        /// <summary>
        /// Holds the full Authorization header value: "Basic ..." for http and git URLs, or the
        /// header value returned by git-lfs-authenticate for ssh URLs.
        /// </summary>
        string mGitAuthenticationToken;
        /// <summary>
        /// Only the ssh path sets this. For other URLs it stays MinValue, and every expiry check
        /// first requires IsSshUri.
        /// </summary>
        DateTime mGitAuthenticationExpiresForSsh = DateTime.MinValue;

        public static bool IsValidUrlForGitLfs(string repoUrl)
        {
            return IsGitOrHttpUri(repoUrl)
                || (IsSshUri(repoUrl) && IsValidUrlToRefreshSshCredentials(repoUrl));
        }

        public GitLfs(string repoUrl, string user, string password, CommandType commandType)
        {
            mRepoUrl = repoUrl;
            mCommandType = commandType;
            // For ssh URLs, constructing the object already runs an external ssh process, and it
            // throws if that output is not usable JSON.
            if (IsSshUri(repoUrl))
            {
                RequestSshLfsCredentials(mRepoUrl, mCommandType, out mGitLfsUrl, out mGitAuthenticationToken, out mGitAuthenticationExpiresForSsh);
            }
            else
            {
                // Example: user "u" and password "p" encode "u:p", giving "Basic dTpw".
                mGitAuthenticationToken = "Basic " + Convert.ToBase64String(
                    Encoding.UTF8.GetBytes(String.Format("{0}:{1}", user, password)));
                mGitLfsUrl = GetGitLfsUrl(repoUrl);
            }
        }

        public static string GetGitLfsUrl(string repoUrl)
        {
            // Dropping ".git" first makes both the "repo" and "repo.git" forms end in a single
            // ".git/info/lfs/objects/batch".
            repoUrl = repoUrl.EndsWith(".git")
                ? repoUrl.Substring(0, repoUrl.Length - ".git".Length)
                : repoUrl;
            if (IsSshUri(repoUrl))
            {
                // Example: git@server.example:user/repository.git => https://server.example/user/repository.git/info/lfs/objects/batch
                return "https://" + repoUrl.Substring(sshUrlPrefix.Length, repoUrl.Length - sshUrlPrefix.Length)
                    .Replace(':', '/') + ".git/info/lfs" + gitHubLfsBatchEndpoint;
            }

            if (IsGitOrHttpUri(repoUrl))
            {
                Uri url = new Uri(repoUrl);
                return "https://" + url.Host + url.LocalPath + ".git/info/lfs" + gitHubLfsBatchEndpoint;
            }
            
            // Other URL forms yield null, leaving no batch endpoint.
            mLog.WarnFormat("The url '{0}' cannot be used for GitHub LFS", repoUrl);
            return null;
        }

        /// <summary>
        /// Ssh repositories, empty values and values not starting with "http" all fall back to the
        /// URL derived from the repository. Otherwise the .lfsconfig value V is used as V +
        /// "/objects/batch".
        /// </summary>
        public void UpdateGitLfsConfigUrl(string gitLfsConfigUrl)
        {
            if (!IsGitOrHttpUri(mRepoUrl))
            {
                mLog.WarnFormat(".lfsconfig url is not supported using repo ssh protocol (repo={0}).", mRepoUrl);
                mGitLfsUrl = GetGitLfsUrl(mRepoUrl);
                return;
            }
            
            if (string.IsNullOrEmpty(gitLfsConfigUrl))
            {
                mGitLfsUrl = GetGitLfsUrl(mRepoUrl);
                return;
            }

            // The prefix "http" admits both http and https.
            if (!gitLfsConfigUrl.StartsWith("http"))
            {
                mLog.WarnFormat(".lfsconfig url is only supported with http or https protocols (url={0}).", gitLfsConfigUrl);
                mGitLfsUrl = GetGitLfsUrl(mRepoUrl);
                return;
            }
                
            mGitLfsUrl = gitLfsConfigUrl + gitHubLfsBatchEndpoint;
        }

        static bool IsSshUri(string repoUrl)
        {
            if (repoUrl.StartsWith(sshUrlPrefix))
                return true;

            mLog.ErrorFormat(
                "SSH URL's must start with {0} something like the following: {1}. More information here: https://docs.example/gitsync/gitsync-guide#SSHprotocolsupport",
                sshUrlPrefix, expectedSshFormat);
            return false;
        }

        static bool IsGitOrHttpUri(string repoUrl)
        {
            return repoUrl.StartsWith("git://")
                || repoUrl.StartsWith("http://")
                || repoUrl.StartsWith("https://");
        }

        /// <summary>
        /// Example: "git@host:user/repo" splits into two parts and passes, while
        /// "git@host:22:user/repo" gives three and is rejected.
        /// </summary>
        static bool IsValidUrlToRefreshSshCredentials(string repoUrl)
        {
            char separator = ':';
            string[] components = repoUrl.Split(separator);

            if (components.Length == 2)
                return true;

            mLog.ErrorFormat(
                "SSH URL's must have '{0}' as separator, something like the following: {1}. More information here: https://docs.example/gitsync/gitsync-guide#SSHprotocolsupport",
                separator, expectedSshFormat);
            return false;
        }

        /// <summary>
        /// Example: 250 requests are posted as batches of 100, 100 and 50. All batch responses are
        /// gathered before any file is written, so a failing batch leaves no downloaded files.
        /// </summary>
        public void DownloadBlobs(List<BlobRequest> requests)
        {
            List<BlobResponse> blobUrls = new List<BlobResponse>();

            int index = 0;
            while (index < requests.Count)
            {
                var currentRequest = requests.Skip(index).Take(BULK_MAX_SIZE).ToList();

                index = index + BULK_MAX_SIZE;

                string body = JsonConvert.SerializeObject(
                    BatchRequest.BuildDownloadBatchRequest(currentRequest));

                blobUrls.AddRange(
                    ResolveStorageBlobsInBatchWithRetries(body));
            }

            // Paths are found by oid, not by position, and the resulting list is then indexed in
            // step with blobUrls.
            DownloadBlobsFromStorage(
                blobUrls, GetResponsePaths(requests, blobUrls), mGitAuthenticationToken);
        }

        /// <summary>
        /// Uses the same batching as DownloadBlobs with the "upload" operation. Nothing is sent to
        /// storage until every batch has answered.
        /// </summary>
        public void UploadBlobs(List<BlobRequest> requests)
        {
            List<BlobResponse> blobUrls = new List<BlobResponse>();

            int index = 0;
            while (index < requests.Count)
            {
                var currentRequest = requests.Skip(index).Take(BULK_MAX_SIZE).ToList();

                index = index + BULK_MAX_SIZE;

                string body = JsonConvert.SerializeObject(
                    BatchRequest.BuildUploadBatchRequest(currentRequest));

                blobUrls.AddRange(
                    ResolveStorageBlobsInBatchWithRetries(body));
            }

            UploadBlobsToStorage(
                blobUrls, GetResponsePaths(requests, blobUrls));
        }

        /// <summary>
        /// A ForeignSCMException propagates at once. Any other failure is retried, and after
        /// MAX_RETRIES retries it is wrapped together with the batch URL.
        /// </summary>
        BlobResponse[] ResolveStorageBlobsInBatchWithRetries(string body)
        {
            int retries = 0;
            while (true)
            {
                try
                {
                    return ResolveStorageBlobsInBatch(body);
                }
                catch (Exception ex)
                {
                    if (ex is ForeignSCMException)
                        throw;

                    if (retries == MAX_RETRIES)
                        throw BuildLfsExceptionFromGenericException(ex, mGitLfsUrl);

                    retries++;

                    // Linear back-off: 200 ms after the first failure, rising to 1000 ms after the
                    // fifth.
                    Thread.Sleep(retries * 200);

                    mLog.InfoFormat(
                        "Retrying ResolveStorageBlobsInBatch request ({0}/{1}). Error:{2}{3}{4}",
                        retries, MAX_RETRIES, ex.Message, Environment.NewLine, ex.StackTrace);
                }
            }
        }

        BlobResponse[] ResolveStorageBlobsInBatch(string body)
        {
            // Before each batch POST, ssh credentials are fetched again once their expiry has
            // passed. This can also change mGitLfsUrl, which is read on the next line.
            if (IsSshUri(mRepoUrl) && mGitAuthenticationExpiresForSsh <= DateTime.Now)
            {
                RequestSshLfsCredentials(mRepoUrl, mCommandType, out mGitLfsUrl, out mGitAuthenticationToken, out mGitAuthenticationExpiresForSsh);
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(mGitLfsUrl);
            request.UserAgent = USER_AGENT;
            request.Method = "POST";
            request.Timeout = mDefaultTimeoutMilliseconds;
            request.Headers[HttpRequestHeader.Authorization] = mGitAuthenticationToken;
            // The Git LFS batch API uses this media type for both the request and the response.
            request.Accept = "application/vnd.git-lfs+json; charset=utf-8";
            request.ContentType = "application/vnd.git-lfs+json; charset=utf-8";

            try
            {
                // Disposing the writer flushes and closes the request stream, which has to happen
                // before GetResponse.
                using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
                {
                    writer.Write(body);
                }

                using (HttpWebResponse httpWebResponse = request.GetResponse() as HttpWebResponse)
                using (Stream responseStream = httpWebResponse.GetResponseStream())
                {
                    string responseFromServer = ReadStreamToEnd(responseStream);

                    try
                    {
                        // A body that fails to parse is reported with the parser's message rather
                        // than the raw text.
                        GitHubLfsResponse response = JsonConvert.DeserializeObject<GitHubLfsResponse>(
                            responseFromServer);

                        return response.Objects;
                    }
                    catch (Exception ex)
                    {
                        throw new ForeignSCMLocalizableException(
                            "BisyncLfsException",
                            new string[] { "Unable to parse JSON response: " + ex.Message });
                    }
                }
            }
            catch (WebException ex)
            {
                // Error statuses and network failures both arrive as WebException.
                // BuildLfsExceptionFromFailedResponsePayload decides which of them keep their
                // type.
                throw BuildLfsExceptionFromFailedResponsePayload(ex);
            }
        }

        /// <summary>
        /// Runs "ssh -- host git-lfs-authenticate path upload|download". For example, "git@h:u/r"
        /// with Push passes "git@h", "git-lfs-authenticate", "u/r", "upload". The "--" ends ssh
        /// option parsing, so the host part is not read as an option.
        /// </summary>
        static void RequestSshLfsCredentials(string repoUrl, CommandType command, out string gitLfsUrl, out string gitAuthenticationToken, out DateTime gitAuthenticationExpiresForSsh)
        {
            string[] components = repoUrl.Split(':');

            Process logInProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "ssh",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                },
            };
            logInProcess.StartInfo.ArgumentList.Add("--");
            logInProcess.StartInfo.ArgumentList.Add(components[0]);
            logInProcess.StartInfo.ArgumentList.Add("git-lfs-authenticate");
            logInProcess.StartInfo.ArgumentList.Add(components[1]);
            logInProcess.StartInfo.ArgumentList.Add(command == CommandType.Push ? "upload" : "download");

            logInProcess.Start();
            // Standard output is read to the end before WaitForExit, so a full output pipe cannot
            // stall the ssh process.
            string authenticationJson = logInProcess.StandardOutput.ReadToEnd();
            logInProcess.WaitForExit();

            // The output may include trailer text. Let's just take up to the last closing bracket.
            int indexClosingBracket = authenticationJson.LastIndexOf("}");
            // Example: "{...}" followed by a trailer is cut just after its final "}". If no "}" is
            // found, or it is the first character, the whole output is kept.
            string json = indexClosingBracket > 0 ? authenticationJson.Substring(0, indexClosingBracket + 1) : authenticationJson;

            // Empty output or text that does not start with "{" is rejected before any parsing.
            if (json.Length == 0 || !json.StartsWith("{"))
            {
                throw new ForeignSCMLocalizableException(
                    "BisyncLfsException",
                    new string[] { "Unable to parse JSON response: " + json });
            }
            
            try
            {
                var gitHubSshLfsResponse = JsonConvert.DeserializeObject<GitHubSshLfsAuthenticateResponse>(json);
                
                // The returned href gets "/objects/batch" appended. An ExpiresIn of 3600 puts the
                // expiry one hour after this moment.
                gitLfsUrl = gitHubSshLfsResponse.Href + gitHubLfsBatchEndpoint;
                gitAuthenticationToken = gitHubSshLfsResponse.Headers["Authorization"];
                gitAuthenticationExpiresForSsh = DateTime.Now.AddSeconds(gitHubSshLfsResponse.ExpiresIn);
            }
            catch (Exception ex)
            {
                throw new ForeignSCMLocalizableException(
                    "BisyncLfsException",
                    new string[] { "Unable to parse JSON response: " + ex.Message });
            }
        }

        /// <summary>
        /// Returns one path for each non-null response whose oid matches a request, taking the
        /// first request when oids repeat. Callers index this list in step with the responses, so
        /// the two line up only when every response is non-null and matched.
        /// </summary>
        static List<string> GetResponsePaths(
            List<BlobRequest> requests, List<BlobResponse> responses)
        {
            var result = new List<string>();

            foreach (var response in responses)
            {
                if (response == null)
                    continue;

                var request = requests.FirstOrDefault(
                    r => r != null && r.Oid == response.Oid);

                if (request == null)
                    continue;

                result.Add(request.Path);
            }

            return result;
        }

        /// <summary>
        /// Responses are handled in order. A 404 or 410 error leaves a placeholder text file at the
        /// path, any other error stops the loop with an exception, and the rest are downloaded with
        /// retries using the token passed in.
        /// </summary>
        static void DownloadBlobsFromStorage(
            List<BlobResponse> blobUrls, List<string> paths, string gitAuthenticationToken)
        {
            for (int i = 0; i < blobUrls.Count; ++i)
            {
                var blob = blobUrls[i];
                if (blob.Error != null)
                {
                    mLog.ErrorFormat(
                        "LFS Blob {0} cannot be obtained. Error ({1}): {2}",
                        blob.Oid, blob.Error.HttpStatusCode, blob.Error.Message);

                    if (!IsMissingBlob(blob.Error.HttpStatusCode))
                        throw BuildLfsExceptionFromBlobError(blob);

                    WriteMissingLfsBlob(paths[i], blob.Oid, blob.Size);
                    continue;
                }

                // The lambda reads i and paths[i] when it is invoked, which happens within this
                // iteration, so each call sees the current index.
                RunStorageRequestWithRetries(
                    () => DoDownloadBlob(blob.Actions.Download, paths[i], blob.Size, gitAuthenticationToken),
                    "download",
                    blobUrls[i].Actions.Download.Href);
            }
        }

        static Exception BuildLfsExceptionFromBlobError(BlobResponse blob)
        {
            return new ForeignSCMLocalizableException(
                "BisyncLfsException",
                new string[] { string.Format(
                    "Get GitHub LFS Blob {0} Error: {1}", blob.Oid, blob.Error.Message) });
        }

        /// <summary>
        /// The placeholder holds a marker line, the oid and the size, so a missing object still
        /// yields a file at its path.
        /// </summary>
        static void WriteMissingLfsBlob(string path, string blobOid, long blobSize)
        {
            using (StreamWriter writer = new StreamWriter(path))
            {
                writer.WriteLine("Missing GitHub LFS blob");
                writer.WriteLine("oid sha256: " + blobOid);
                writer.WriteLine("size " + blobSize);
            }
        }

        /// <summary>
        /// 404 Not Found and 410 Gone count as missing and do not stop a download.
        /// </summary>
        static bool IsMissingBlob(int blobErrorStatusCode)
        {
            return blobErrorStatusCode == 404
                || blobErrorStatusCode == 410;
        }

        /// <summary>
        /// For each object it runs the upload and then, if the server asked for one, the verify. A
        /// blob error stops the whole upload with an exception.
        /// </summary>
        void UploadBlobsToStorage(
            List<BlobResponse> blobUrls, List<string> paths)
        {
            for (int i = 0; i < blobUrls.Count; ++i)
            {
                if (blobUrls[i].Error != null)
                {
                    mLog.ErrorFormat(
                        "LFS Blob {0} cannot be uploaded. Error ({1}): {2}",
                        blobUrls[i].Oid, blobUrls[i].Error.HttpStatusCode, blobUrls[i].Error.Message);
                    throw BuildLfsExceptionFromBlobError(blobUrls[i]);
                }

                // In the Git LFS batch API, a response without actions means the server already
                // has the object, so nothing is sent.
                if (blobUrls[i].Actions == null)
                {
                    continue;
                }

                RunStorageRequestWithRetries(
                    () => DoUploadBlob(blobUrls[i].Actions.Upload, blobUrls[i].Size, paths[i]),
                    "upload",
                    blobUrls[i].Actions.Upload.Href);

                if (blobUrls[i].Actions.Verify == null)
                {
                    continue;
                }

                RunStorageRequestWithRetries(
                    () => DoConfirmBlob(blobUrls[i].Actions.Verify, blobUrls[i].Size, blobUrls[i].Oid),
                    "confirm",
                    blobUrls[i].Actions.Verify.Href);
            }
        }

        /// <summary>
        /// Hashes the stream from its current position to its end and returns 64 lowercase hex
        /// characters, the form used for an LFS oid.
        /// </summary>
        public static string CalculateSha256Hash(Stream stream)
        {
            StringBuilder sb = new StringBuilder();
            using (System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(stream);
                foreach(byte b in hash)
                    sb.Append(b.ToString("x2"));
            }

            return sb.ToString();
        }

        static void DoDownloadBlob(
            ActionResponse download, string path, long size, string gitAuthenticationToken)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(download.Href);
            request.Method = "GET";
            request.UserAgent = USER_AGENT;
            request.Timeout = GetTimeoutMillisecondsFromSize(size);
            // The repository token is set before the action's headers are copied, so an
            // Authorization header sent with the action replaces it.
            request.Headers[HttpRequestHeader.Authorization] = gitAuthenticationToken;
            CopyHeadersFromResponseToRequest(download, request);

            using (HttpWebResponse httpWebResponse = request.GetResponse() as HttpWebResponse)
            using (Stream responseStream = httpWebResponse.GetResponseStream())
            using (FileStream fileStream = new FileStream(path,
                FileMode.Create, FileAccess.Write))
            {
                WriteToFile(responseStream, fileStream, size);
            }
        }

        static void DoUploadBlob(
            ActionResponse uploadAction, long size, string path)
        {
            // Only the action's own headers authorize the PUT; the repository token is not added
            // here.
            HttpWebRequest request = BuildRequestForActionResponse("PUT", uploadAction);
            request.Timeout = GetTimeoutMillisecondsFromSize(size);

            using (FileStream fileStream = new FileStream(path,
                FileMode.Open, FileAccess.Read))
            using (Stream requestStream = request.GetRequestStream())
            {
                ReadFromFile(requestStream, fileStream);
            }

            // GetResponse completes the upload and throws WebException for an error status. The
            // response body is not needed.
            using (request.GetResponse() as HttpWebResponse)
            {
            }
        }

        /// <summary>
        /// Posts the verification. On a 401 from a request that carried no Authorization header, it
        /// adds the repository token to the action's headers and posts once more. The added header
        /// stays in verifyAction.Headers, so later retries from RunStorageRequestWithRetries send
        /// it too.
        /// </summary>
        void DoConfirmBlob(
            ActionResponse verifyAction, long size, string oid)
        {
            HttpWebRequest httpWebRequest = BuildRequestToConfirmBlob(verifyAction, size, oid);

            try
            {
                using (httpWebRequest.GetResponse() as HttpWebResponse)
                {
                }
            }
            catch (WebException requestException)
            {
                if (!IsUnauthorizedError(requestException))
                    throw;

                // A request that already carried credentials and still got 401 is not retried with
                // the repository token.
                if (!string.IsNullOrEmpty(httpWebRequest.Headers[HttpRequestHeader.Authorization]))
                    throw;

                // If the ssh token has expired, it is fetched again before being copied into the
                // headers below.
                if (IsSshUri(mRepoUrl) && mGitAuthenticationExpiresForSsh <= DateTime.Now)
                {
                    RequestSshLfsCredentials(mRepoUrl, mCommandType, out mGitLfsUrl, out mGitAuthenticationToken, out mGitAuthenticationExpiresForSsh);
                }

                // No specific credentials configured for this uploading process.
                // Credentials may be returned by the batch API endpoint, through
                // the 'Authorization' header, if the authenticated user has
                // WRITE permissions on the destination repository.
                if (verifyAction.Headers == null)
                    verifyAction.Headers = new Dictionary<string, string>();

                verifyAction.Headers["Authorization"] = mGitAuthenticationToken;

                // A fresh request is needed because the first request's body has already been
                // written.
                httpWebRequest = BuildRequestToConfirmBlob(verifyAction, size, oid);
                using (httpWebRequest.GetResponse() as HttpWebResponse)
                {
                }
            }
        }

        /// <summary>
        /// The JSON body of size and oid is written while building, so callers only call
        /// GetResponse, and every attempt needs a newly built request.
        /// </summary>
        static HttpWebRequest BuildRequestToConfirmBlob(
            ActionResponse verifyAction, long size, string oid)
        {
            HttpWebRequest request = BuildRequestForActionResponse("POST",
                verifyAction);
            request.Timeout = mDefaultTimeoutMilliseconds;
            request.ContentType = "application/vnd.git-lfs+json";
            request.Accept = "application/vnd.git-lfs+json";

            string body = JsonConvert.SerializeObject(
                new BlobVerification() { Size = size, Oid = oid });
            using (StreamWriter requestWriter = new StreamWriter(
                request.GetRequestStream()))
            {
                requestWriter.Write(body);
            }

            return request;
        }

        /// <summary>
        /// Failures that carry no HTTP response, such as timeouts, are never treated as 401.
        /// </summary>
        static bool IsUnauthorizedError(WebException e)
        {
            HttpWebResponse httpWebResponse = e.Response as HttpWebResponse;
            if (httpWebResponse == null)
                return false;

            return httpWebResponse.StatusCode == HttpStatusCode.Unauthorized;
        }

        /// <summary>
        /// Follows the same policy as the batch loop: a ForeignSCMException is rethrown at once,
        /// and other failures get up to MAX_RETRIES retries with 200 ms-step pauses before being
        /// wrapped with the storage URL.
        /// </summary>
        static void RunStorageRequestWithRetries(Action action, string actionName, string url)
        {
            int retries = 0;
            while (true)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception ex)
                {
                    if (ex is ForeignSCMException)
                        throw;

                    if (retries == MAX_RETRIES)
                        throw BuildLfsExceptionFromGenericException(ex, url);

                    retries++;

                    Thread.Sleep(retries * 200);

                    mLog.InfoFormat(
                        "Retrying '{0}' request ({1}/{2}). Error:{3}{4}{5}",
                        actionName, retries, MAX_RETRIES, ex.Message, Environment.NewLine, ex.StackTrace);
                }
            }
        }

        const string gitHubLfsBatchEndpoint = "/objects/batch";

        static HttpWebRequest BuildRequestForActionResponse(
            string method, ActionResponse actionResponse)
        {
            HttpWebRequest request =
                (HttpWebRequest)WebRequest.Create(actionResponse.Href);

            request.UserAgent = USER_AGENT;
            request.Method = method;
            CopyHeadersFromResponseToRequest(actionResponse, request);
            return request;
        }

        /// <summary>
        /// Copies until size bytes have been written or the stream ends. The do-while reads at
        /// least once, even when size is 0.
        /// </summary>
        static void WriteToFile(Stream responseStream, FileStream fileStream, long size)
        {
            byte[] buffer = FlexibleBufferPool.Shared.TakeBuffer(
                1048576, BULK_MAX_SIZE);
            try
            {
                long bytesDownloaded = 0;
                int read = 0;
                do
                {
                    read = responseStream.Read(buffer, 0, buffer.Length);
                    fileStream.Write(buffer, 0, read);
                    bytesDownloaded += read;
                } while (bytesDownloaded < size && read != 0);
            }
            finally
            {
                FlexibleBufferPool.Shared.ReturnBuffer(buffer);
            }
        }

        /// <summary>
        /// Streams the whole file until Read returns 0, whatever size the server declared.
        /// </summary>
        static void ReadFromFile(Stream requestStream, FileStream fileStream)
        {
            byte[] buffer = FlexibleBufferPool.Shared.TakeBuffer(
                1048576, BULK_MAX_SIZE);
            try
            {
                int read = 0;
                while ((read = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    requestStream.Write(buffer, 0, read);
                }
            }
            finally
            {
                FlexibleBufferPool.Shared.ReturnBuffer(buffer);
            }
        }

        /// <summary>
        /// User-Agent is skipped so USER_AGENT stays in place. Accept, Content-Type and
        /// Transfer-Encoding are restricted on HttpWebRequest and must be set through its
        /// properties rather than the Headers collection.
        /// </summary>
        static void CopyHeadersFromResponseToRequest(
            ActionResponse response, HttpWebRequest request)
        {
            if (response.Headers == null)
            {
                return;
            }

            foreach (KeyValuePair<string, string> header in response.Headers)
            {
                if (header.Key == "User-Agent")
                    continue;

                if (header.Key == "Accept")
                    request.Accept = header.Value;
                else if (header.Key == "Content-Type")
                    request.ContentType = header.Value;
                else if (header.Key == "Transfer-Encoding")
                {
                    // HttpWebRequest rejects "chunked" as a TransferEncoding value, so chunked
                    // sending is switched on through SendChunked instead.
                    if (header.Value == "chunked")
                    {
                        request.SendChunked = true;
                    }
                    else
                    {
                        request.TransferEncoding = header.Value;
                    }
                }

                // Other types of headers.
                else
                    request.Headers[header.Key] = header.Value;
            }
        }

        static int GetTimeoutMillisecondsFromSize(long size)
        {
            // Size in MBytes
            int megasSize = (int)(size / 1048576);
            // Example: 10 MiB gives max(100, 200) = 200 s, or 200000 ms, while 3 MiB gives
            // max(100, 60) = 100 s. Integer division drops the remainder, so 1.9 MiB counts as 1.
            int timeoutInSeconds = Math.Max(BULK_MAX_SIZE, 20 * megasSize);
            return timeoutInSeconds * 1000;
        }

        static Exception BuildLfsExceptionFromFailedResponsePayload(WebException e)
        {
            // Only ProtocolError carries a server reply. Timeouts and connection failures are
            // returned unchanged, so the retry loop treats them as generic errors.
            if (e.Status != WebExceptionStatus.ProtocolError)
                return e;

            using (Stream responseStream = e.Response.GetResponseStream())
            {
                string rawResponse = ReadStreamToEnd(responseStream);

                try
                {
                    // The Message of the parsed error body becomes the exception text.
                    string errorMessage = JsonConvert.DeserializeObject<GitHubLfsErrorResponse>(rawResponse).Message;
                    return new ForeignSCMLocalizableException(
                        "BisyncLfsException", new string[] { errorMessage });
                }
                catch
                {
                    // This is a fail-safe as 'Bad requests' return an empty body.
                    // The raw response is returned instead.
                    return new ForeignSCMLocalizableException(
                        "BisyncLfsException", new string[] { rawResponse });
                }
            }
        }

        /// <summary>
        /// Disposing the reader also closes the underlying stream.
        /// </summary>
        static string ReadStreamToEnd(Stream stream)
        {
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// CheckMonoTlsError builds the message text from the exception and the failing URL.
        /// </summary>
        static Exception BuildLfsExceptionFromGenericException(
            Exception e, string url)
        {
            return new ForeignSCMLocalizableException(
                "BisyncLfsException",
                new string[] { CheckMonoTlsError.GetMessageFromException(e, url) });
        }

        static ILog mLog = LogManager.GetLogger("Git");
    }
}
