using System.Collections.Generic;
using System.Net.Http;

using Codice.Utils;

namespace Codice.CM.Triggers
{
    // Runtime data for one parsed WebTriggerConfig value
    // A temporary mutable bag (config -> parsing -> execution); not intended to be a
    // public or long lived model, so it stays a mutable class with public fields.
    public sealed class WebTriggerConfig
    {
        public HttpMethod HttpMethod;
        public string Url;
        public bool JsonInput;
        public bool FireAndForget;
        public string SigningSecret;

        /// <summary>
        /// These are lists, so keys may repeat and order is kept; variables are expanded in this
        /// order.
        /// </summary>
        public readonly List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
        public readonly List<KeyValuePair<string, string>> Variables = new List<KeyValuePair<string, string>>();
    }
}
