/*
 * JSON response holding a download URL and the time it expires.
 */
using System;
using Newtonsoft.Json;

namespace WebAdmin.WebApi.Models;

public class RevisionDownloadUrlModel
{
    [JsonProperty("downloadUrl")]
    public string DownloadUrl;
    [JsonProperty("expiration")]
    public DateTime Expiration;
}
