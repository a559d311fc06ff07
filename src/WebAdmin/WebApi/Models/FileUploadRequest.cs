/*
 * Upload request whose segment count stays 1 when JSON omits it.
 */
using Newtonsoft.Json;

namespace WebAdmin.WebApi.Models
{
    public class FileUploadRequest
    {
        [JsonProperty("segmentCount")]
        public int SegmentCount { get; set; } = 1;
    }
}
