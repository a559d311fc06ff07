using System.Collections.Generic;

using Newtonsoft.Json;

namespace Codice.Foreign.Git.Lfs
{
    /// <summary>
    /// A transfer action of a Git LFS batch API response: the URL to call and the headers to
    /// send with the request.
    /// </summary>
    public class ActionResponse
    {
        [JsonProperty("href")]
        public string Href;

        [JsonProperty("header")]
        public Dictionary<string, string> Headers;
    }
}
