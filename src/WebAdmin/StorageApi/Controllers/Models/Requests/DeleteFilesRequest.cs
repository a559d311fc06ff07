/*
 * Request body listing the data ids to delete, read from a camelCase dataIds array.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.StorageApi.Controllers.Models.Requests
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class DeleteFilesRequest
    {
        public List<Guid> DataIds;
    }
}
