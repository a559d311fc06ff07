/*
 * Envelope for a single-user reply, with the user under "data".
 */
using Newtonsoft.Json;

namespace Codice.Axosoft.AxosoftAPI
{
    internal class GetUserModel
    {
        [JsonProperty("data")]
        public User Data;
    }
}
