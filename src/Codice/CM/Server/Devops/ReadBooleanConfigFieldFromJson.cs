using System;

using Newtonsoft.Json.Linq;

namespace Codice.CM.Server.Devops
{
    /// <summary>
    /// Provides functionality to parse JSON boolean values.
    /// </summary>
    /// <remarks>
    /// Accepts both native JSON booleans and case insensitive string values "yes" or "no".
    /// </remarks>
    internal static class ReadBooleanConfigFieldFromJson
    {
        /// <summary>
        /// Parses a boolean value from a JSON token.
        /// </summary>
        /// <param name="token">The JSON token to parse.</param>
        /// <returns>The boolean value.</returns>
        /// <exception cref="NotSupportedException">
        /// When the token contains a value that is not recognized as valid.
        /// </exception>
        internal static bool Read(JToken token)
        {
            // Only Boolean and String tokens are accepted. A JSON null or a number such as 1
            // throws NotSupportedException.
            if (token.Type == JTokenType.Boolean)
                return token.Value<bool>();

            if (token.Type != JTokenType.String)
            {
                throw new NotSupportedException(
                    string.Format("Value {0} is not supported", token.ToString()));
            }

            string textValue = token.Value<string>();
            // Only "yes" and "no" match, in any casing. The strings "true" and "false" are
            // rejected.
            if ("yes".Equals(textValue, StringComparison.OrdinalIgnoreCase))
                return true;

            if ("no".Equals(textValue, StringComparison.OrdinalIgnoreCase))
                return false;

            throw new NotSupportedException(
                string.Format("Value {0} is not supported", textValue));
        }
    }
}
