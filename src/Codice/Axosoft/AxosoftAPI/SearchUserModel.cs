/*
 * Envelope for user search replies: an array under "data".
 */
using Newtonsoft.Json;

namespace Codice.Axosoft.AxosoftAPI
{
    internal class SearchUserModel
    {
        [JsonProperty("data")]
        public User[] Users;
    }
}
