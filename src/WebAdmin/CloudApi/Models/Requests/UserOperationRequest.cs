/*
 * JSON body holding a user's encrypted password, which is required for deserialization to succeed.
 */
using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Requests
{
    public class UserOperationRequest
    {
        [JsonRequired]
        [JsonProperty("encryptedPassword")]
        public string EncryptedPassword { get; set; }
    }
}
