/*
 * Response that returns the upload's Guid under the fileUploadId key.
 */
using Newtonsoft.Json;
using System;

namespace WebAdmin.WebApi.Models
{
    public class FileUploadResponse
    {
        [JsonProperty("fileUploadId")]
        public Guid FileUploadId { get; set; }
    }
}
