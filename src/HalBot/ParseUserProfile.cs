/*
 * Walks a JSON profile down a path of field names and returns the string at its end, or null for
 * an empty path, a null profile, a missing step or a non-string value.
 */
using Newtonsoft.Json.Linq;

namespace HalBot
{
    public static class ParseUserProfile
    {
        public static string GetFieldFromProfile(JObject userProfile, string[] profileFieldsPath)
        {
            if (profileFieldsPath.Length == 0)
                return null;

            if (userProfile == null)
                return null;

            JToken token = userProfile;

            foreach (string profileField in profileFieldsPath)
            {
                // A step into a non-object ends the walk, so path ["a","b"] on {"a":"y"} returns
                // null.
                token = token is JObject ? token[profileField] : null;

                if (token == null)
                    return null;
            }

            if (token.Type != JTokenType.String)
                return null;

            return token.Value<string>();
        }
    }
}
