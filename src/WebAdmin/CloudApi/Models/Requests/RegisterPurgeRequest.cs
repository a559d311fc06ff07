/*
 * JSON body listing the file types to purge, each given as an extension paired with a cutoff date.
 */
using System;

using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Requests
{
    public class RegisterPurgeRequest
    {
        [JsonProperty("fileTypes")]
        public FileType[] FileTypes { get; set; }

        public class FileType
        {
            [JsonProperty("extension")]
            public string Extension { get; set; }

            /// <summary>
            /// Not nullable, so an omitted olderThan becomes DateTime.MinValue.
            /// </summary>
            [JsonProperty("olderThan")]
            public DateTime OlderThan { get; set; }
        }
    }
}
