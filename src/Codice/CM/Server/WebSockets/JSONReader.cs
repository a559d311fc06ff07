/*
 * Reads a single string property or a string array property from a JSON message text using
 * Newtonsoft JObject. Any exception while parsing or converting is swallowed, and the caller gets
 * an empty string or an empty list instead.
 */
using System.Collections.Generic;

using Newtonsoft.Json.Linq;

namespace Codice.CM.Server.WebSockets
{
    internal static class JSONReader
    {
        internal static string ReadProperty(string message, string name)
        {
            try
            {
                JObject obj = JObject.Parse(message);

                return obj.Value<string>(name);
            }
            catch
            {
                // A malformed message and a non-string value both end up here, so callers cannot
                // tell them apart from an empty value.
                return string.Empty;
            }
        }

        internal static List<string> ReadPropertyList(string message, string name)
        {
            try
            {
                JObject obj = JObject.Parse(message);
                JArray nameValues = obj.Value<JArray>(name);

                List<string> result = new List<string>();

                // A missing array property gives an empty list, the same result as a parse
                // failure.
                if (nameValues == null)
                    return result;

                foreach (JToken nameValue in nameValues)
                    result.Add(nameValue.Value<string>());

                return result;
            }
            catch
            {
                return new List<string>();
            }
        }
    }
}
