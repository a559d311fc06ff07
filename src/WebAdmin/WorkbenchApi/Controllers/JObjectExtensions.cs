/*
 * Reads a key from a JObject as a string, returning null both when the key is absent and when its
 * value is JSON null.
 */
using Newtonsoft.Json.Linq;

namespace WebAdmin.WorkbenchApi.Controllers
{
    internal static class JObjectExtensions
    {
        internal static string GetNullableString(
            this JObject json, string key)
        {
            JToken jToken = json[key];

            if (jToken == null || jToken.Type == JTokenType.Null)
                return null;

            return jToken.ToString();
        }
    }
}
