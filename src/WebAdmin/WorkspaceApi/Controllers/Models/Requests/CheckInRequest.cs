/*
 * Binds a request body of item paths, a Comment and a StatusIgnoreCase flag from camel-cased JSON
 * keys; an absent flag stays false and absent lists stay null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkspaceApi.Controllers.Models.Requests
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class CheckInRequest
    {
        public bool StatusIgnoreCase;
        public List<string> Items;
        public string Comment;
    }
}
