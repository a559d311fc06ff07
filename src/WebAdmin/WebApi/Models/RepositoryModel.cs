/*
 * JSON shape of a repository in the web API: its identity, owner, main branch and permission and
 * activity timestamps.
 */
using System;
using Codice.CM.Common;
using Newtonsoft.Json;

namespace WebAdmin.WebApi.Models;

public class RepositoryModel
{
    [JsonProperty("id", Required = Required.DisallowNull)]
    public string Id { get; set; }

    [JsonProperty("guid", Required = Required.DisallowNull)]
    public Guid Guid { get; set; }

    [JsonProperty("name", Required = Required.DisallowNull)]
    public string Name { get; set; }

    [JsonProperty("owner", Required = Required.DisallowNull)]
    public string Owner { get; set; }

    /// <summary>
    /// Excluded from JSON, so it is never read from or written to the payload and must be set in
    /// code.
    /// </summary>
    [JsonIgnore]
    public RepId RepId { get; set; }
    
    [JsonProperty("mainBranch", Required = Required.DisallowNull)]
    public string MainBranch { get; set; }
    [JsonProperty("mainBranchId")]
    public long MainBranchId { get; set; }
    /// <summary>
    /// With no attribute, Newtonsoft uses the property name "Type" as the key.
    /// </summary>
    public string Type { get; set; }
    [JsonProperty("lastPermissionModifiedTime")]
    public DateTime LastPermissionModifiedTime { get; set; }
    /// <summary>
    /// Defaults to local time at construction; a deserialized "lastActivity" value replaces it.
    /// </summary>
    [JsonProperty("lastActivity")]
    public DateTime LastActivity { get; set; } = DateTime.Now;
}
