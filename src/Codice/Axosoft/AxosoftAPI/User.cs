/*
 * A tracker user; LoginId is shown as the task owner, and Email is used to find assignees.
 */
using Newtonsoft.Json;

namespace Codice.Axosoft.AxosoftAPI
{
    internal class User
    {
        [JsonProperty("id")]
        public int Id;
        [JsonProperty("login_id")]
        public string LoginId;
        [JsonProperty("email")]
        public string Email;
    }
}
