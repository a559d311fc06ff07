using Newtonsoft.Json;

namespace Codice.Foreign.Git.Lfs
{
    /// <summary>
    /// Body of the Git LFS "verify" action sent after an upload.
    /// </summary>
    public class BlobVerification
    {
        [JsonProperty("oid")]
        public string Oid;

        [JsonProperty("size")]
        public long Size;
    }
}
