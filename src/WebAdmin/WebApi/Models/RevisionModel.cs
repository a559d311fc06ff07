/*
 * JSON shape of one revision, linking a changeset and branch to its repository, size and type.
 */
using System;
using Newtonsoft.Json;

namespace WebAdmin.WebApi.Models;

public class RevisionModel
{
    [JsonProperty("changeset")]
    public long Changeset { get; set; }

    /// <summary>
    /// DisallowNull lets "comment" be absent, but an explicit null fails deserialization; "branch"
    /// behaves the same way.
    /// </summary>
    [JsonProperty("comment", Required = Required.DisallowNull)]
    public string Comment { get; set; }

    [JsonProperty("owner")]
    public string Owner { get; set; }
    [JsonProperty("date")]
    public DateTime Date { get; set; }
    [JsonProperty("branch", Required = Required.DisallowNull)]
    public string Branch { get; set; }
    [JsonProperty("branchId")]
    public long BranchId { get; set; }
    [JsonProperty("repository")]
    public string Repository { get; set; }
    [JsonProperty("revisionId")]
    public long RevisionId { get; set; }

    /// <summary>
    /// Missing numeric keys leave their properties at 0.
    /// </summary>
    [JsonProperty("size")]
    public long Size { get; set; }
    [JsonProperty("type")]
    public string Type { get; set; }
}
