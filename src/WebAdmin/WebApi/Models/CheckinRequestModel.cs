/*
 * Request body for a checkin: an optional comment and changeset id plus a list of changes, each
 * naming a change type, item type and path, with optional content id, hash, destination path and
 * symlink path. The Required attributes come from DataAnnotations, so model validation enforces
 * them, not Newtonsoft.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

using Codice.Utils;

using Newtonsoft.Json;

namespace WebAdmin.WebApi.Models
{
    public class CheckinRequestModel
    {
        [JsonProperty("comment")]
        public string Comment { get; set; }

        [JsonProperty("changesetId")]
        public int? ChangesetId { get; set; }

        [Required]
        [JsonProperty("changes")]
        public List<ChangeInfo> Changes { get; set; }

        public class ChangeInfo
        {
            [Required]
            [JsonProperty("changeType")]
            public string ChangeType { get; set; }
            [Required]
            [JsonProperty("itemType")]
            public string ItemType { get; set; }
            [Required]
            [JsonProperty("path")]
            public string Path { get; set; }
            [JsonProperty("content")]
            public Guid Content { get; set; }
            /// <summary>
            /// Md5 only feeds Hash: its getter returns null, so with NullValueHandling.Ignore it is
            /// never written, and setting it replaces Hash with an Md5 HashInfo even when the value
            /// is null; if a body holds both md5 and hash, whichever is read last wins.
            /// </summary>
            [JsonProperty("md5", NullValueHandling = NullValueHandling.Ignore)]
            [Obsolete("Use Hash instead")]
            public string Md5 { get
                {
                    return null;
                }
                set
                {
                    Hash = new HashInfo() {Algorithm = HashAlgorithmType.Md5, Value = value};
                }
            }
            [JsonProperty("hash")] public HashInfo Hash { get; set; }
            [JsonProperty("dstPath")]
            public string DstPath { get; set; }
            [JsonProperty("symlinkPath")]
            public string SymlinkPath { get; set; }

            public class HashInfo
            {
                [JsonProperty("value")]
                public string Value { get; set; }
                [JsonProperty("algorithm")]
                [JsonConverter(typeof(HashAlgorithmTypeJsonConverter))]
                public HashAlgorithmType Algorithm { get; set; }
            }
        }
    }
}
