using Newtonsoft.Json;

namespace Codice.Foreign.Git.Lfs
{
    /// <summary>
    /// One object of a Git LFS batch API response: either the actions to transfer it, or the
    /// error that prevents it.
    /// </summary>
    public class BlobResponse
    {
        [JsonProperty("oid")]
        public string Oid;

        [JsonProperty("size")]
        public long Size;

        [JsonProperty("actions")]
        public BlobActions Actions;

        [JsonProperty("error")]
        public BlobError Error;

        public class BlobActions
        {
            [JsonProperty("download")]
            public ActionResponse Download;

            [JsonProperty("upload")]
            public ActionResponse Upload;

            [JsonProperty("verify")]
            public ActionResponse Verify;
        }

        public class BlobError
        {
            [JsonProperty("code")]
            public int HttpStatusCode;

            [JsonProperty("message")]
            public string Message;
        }
    }
}
