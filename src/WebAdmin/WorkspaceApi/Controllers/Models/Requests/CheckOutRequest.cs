/*
 * Binds a request body of item paths and an IgnoreCase flag from camel-cased keys such as "items"
 * and "ignoreCase".
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkspaceApi.Controllers.Models.Requests
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class CheckOutRequest
    {
        public bool IgnoreCase;
        public List<string> Items;
    }
}
