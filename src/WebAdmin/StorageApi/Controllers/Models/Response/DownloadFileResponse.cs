/*
 * Response carrying a download URL and its Expiration time, using camelCase JSON names.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.StorageApi.Controllers.Models.Response
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class DownloadFileResponse
    {
        public string DownloadUrl;
        public DateTime Expiration;
    }
}
