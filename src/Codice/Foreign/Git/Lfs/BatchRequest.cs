/*
 * Builds the JSON body for a Git LFS batch call: an operation of "upload" or "download", the
 * single "basic" transfer adapter, and the objects as oid and size pairs. GitLfs posts the
 * serialized result to the batch endpoint.
 */
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;

namespace Codice.Foreign.Git.Lfs
{
    public class BatchRequest
    {
        [JsonProperty("operation")]
        public string Operation;

        [JsonProperty("transfers")]
        public string[] Transfers;

        [JsonProperty("objects")]
        public BlobRequest[] Objects;

        /// <summary>
        /// Copies the list into a new array. TRANSFERS is one static array shared by every request
        /// built here.
        /// </summary>
        public static BatchRequest BuildDownloadBatchRequest(List<BlobRequest> requests)
        {
            BatchRequest result = new BatchRequest();
            result.Operation = OPERATION_DOWNLOAD;
            result.Transfers = TRANSFERS;
            result.Objects = requests.ToArray();
            return result;
        }

        public static BatchRequest BuildUploadBatchRequest(List<BlobRequest> requests)
        {
            BatchRequest result = new BatchRequest();
            result.Operation = OPERATION_UPLOAD;
            result.Transfers = TRANSFERS;
            result.Objects = requests.ToArray();
            return result;
        }

        private const string OPERATION_UPLOAD = "upload";
        private const string OPERATION_DOWNLOAD = "download";
        private static readonly string[] TRANSFERS = new string[] { "basic" };
    }

    public class BlobRequest
    {
        [JsonProperty("oid")]
        public string Oid;

        [JsonProperty("size")]
        public long Size;

        /// <summary>
        /// Path is kept out of the JSON. GitLfs uses it to map each response back to a local file
        /// by oid.
        /// </summary>
        [JsonIgnore]
        public string Path;
    }
}
