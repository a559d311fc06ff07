using System;
using System.Reflection;

using Newtonsoft.Json;

namespace Codice.CM.Server.Devops
{
    /// <summary>
    /// Custom Newtonsoft.Json converter for serializing and deserializing the <see cref="PlugType"/>
    /// enum to and from its string representation.
    /// <para>
    /// Supports parsing legacy plug type names (e.g., "ci", "is", "nt") as well as enum names.
    /// Throws an exception for unrecognized values during deserialization.
    /// When serializing, converts .NET style enum values to the format expected by the DevOps API
    /// (e.g., "CI" to "ci", "IssueTracker" to "issuetracker", "Notifier" to "notifier").
    /// </para>
    /// </summary>
    public class PlugTypeToJsonConverter : JsonConverter
    {
        /// <summary>
        /// Determines whether this converter can handle serialization for the specified type.
        /// </summary>
        /// <param name="objectType">The type to check for conversion support.</param>
        /// <returns>
        /// True if the specified type is <see cref="PlugType"/> and is an enum; otherwise, false.
        /// </returns>
        public override bool CanConvert(Type objectType)
        {
            // Both conditions must hold. Other enums are never handled by this converter.
            if (!objectType.GetTypeInfo().IsEnum)
                return false;

            return objectType == typeof(PlugType);
        }

        /// <summary>
        /// Reads a <see cref="PlugType"/> value from JSON, parsing legacy strings and enum
        /// member names. 
        /// </summary>
        /// <param name="reader">The JSON reader.</param>
        /// <param name="objectType">The target type for deserialization.</param>
        /// <param name="existingValue">The existing value being read (if any).</param>
        /// <param name="serializer">The JSON serializer.</param>
        /// <returns>
        /// The parsed <see cref="PlugType"/> instance. Returns ContinuousIntegration if value is null.
        /// </returns>
        /// <exception cref="Exception">
        /// Thrown if the value cannot be parsed as a <see cref="PlugType"/>.
        /// </exception>
        public override object ReadJson(
            JsonReader reader,
            Type objectType,
            object existingValue,
            JsonSerializer serializer)
        {
            // A JSON null reads as ContinuousIntegration, not as an error.
            if (reader.TokenType == JsonToken.Null)
                return PlugType.ContinuousIntegration;

            try
            {
                // Integers are cast directly, so any Int32 becomes a PlugType, including values no
                // member has. Such values write back through the default branch.
                if (reader.TokenType == JsonToken.Integer)
                    return (PlugType)Convert.ToInt32(reader.Value);

                if (reader.TokenType == JsonToken.String)
                {
                    string textValue = reader.Value.ToString();

                    // A string that fails to parse falls through to the "Unexpected value"
                    // exception, not to the catch.
                    if (ClientTypeParser.TryParse(textValue, out PlugType parsedClientType))
                        return parsedClientType;
                }
            }
            catch (Exception ex)
            {
                // The catch sees conversion failures, e.g. an integer too large for Int32 makes
                // Convert.ToInt32 throw OverflowException.
                throw new Exception(
                    string.Format(
                        "Error converting value '{0}' to plug type. Error:{1}",
                        reader.Value, ex.Message));
            }

            // Also reached for tokens that are neither integer nor string, such as booleans or
            // floats.
            throw new Exception(
                string.Format(
                    "Unexpected value '{0}' for plug type.",
                    reader.Value));
        }

        /// <summary>
        /// Writes a <see cref="PlugType"/> value to JSON as a string.
        /// </summary>
        /// <param name="writer">The JSON writer.</param>
        /// <param name="value">The value to write.</param>
        /// <param name="serializer">The JSON serializer.</param>
        /// <remarks>
        /// If the value is null, writes JSON null.
        /// If the value is a <see cref="PlugType"/>, writes the type as a string in the format
        /// expected by the DevOps API (e.g., "ci", "issuetracker", "notifier").
        /// Otherwise, writes the value directly.
        /// </remarks>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            // Full lowercase names are written, never the short "is"/"nt" forms. "ci" and the full
            // names read back through ClientTypeParser.
            switch ((PlugType)value)
            {
                case PlugType.ContinuousIntegration:
                    writer.WriteValue("ci");
                    return;
                case PlugType.IssueTracker:
                    writer.WriteValue("issuetracker");
                    return;
                case PlugType.Notifier:
                    writer.WriteValue("notifier");
                    return;
                case PlugType.Mergebot:
                    writer.WriteValue("mergebot");
                    return;
                default:
                    // Values outside the named members are written unchanged.
                    writer.WriteValue(value);
                    return;
            }
        }
    }
}
