/*
 * Deserializes a JSON array of two-element pairs into an array of (CodeReviewTargetTypeEnum, long)
 * tuples, used to parse the filterTargets text. The reader expects an outer array whose items are
 * inner arrays holding a string, then an integer. The string is matched to an enum value ignoring
 * case. Any other token order, an unknown enum name or a missing closing bracket raises
 * JsonException. Serialization is not supported: Write always throws.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers
{
    /// <summary>
    /// Convert filterTargets.
    /// </summary>
    class TupleJsonConverter : JsonConverter<(CodeReviewTargetTypeEnum, long)[]>
    {
        public override (CodeReviewTargetTypeEnum, long)[] Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            // Reading starts with the reader positioned on the value's first token, which must
            // open the outer array.
            if (reader.TokenType != JsonTokenType.StartArray)
            {
                throw new JsonException();
            }

            List<(CodeReviewTargetTypeEnum, long)> tuples =
                new List<(CodeReviewTargetTypeEnum codeReviewTarget, long codeReviewTargetId)>();

            // Each pass consumes one inner pair, and an outer EndArray returns the collected pairs
            // in input order. For example, [] yields an empty array and two pairs yield a
            // two-element array.
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndArray)
                {
                    return tuples.ToArray();
                }

                if (reader.TokenType != JsonTokenType.StartArray)
                {
                    throw new JsonException();
                }
            
                reader.Read();
                if (reader.TokenType != JsonTokenType.String)
                {
                    throw new JsonException();
                }

                string targetStringValue = reader.GetString();
                // The true argument makes the name match case-insensitive.
                bool parsed = Enum.TryParse(targetStringValue, true, out CodeReviewTargetTypeEnum targetTypeEnum);
                if (!parsed)
                {
                    throw new JsonException();
                }

                reader.Read();
                if (reader.TokenType != JsonTokenType.Number)
                {
                    throw new JsonException();
                }

                long targetId = reader.GetInt64();

                tuples.Add((targetTypeEnum, targetId));

                // Exactly two elements are allowed per pair; a third element fails here because
                // the token after the number is not EndArray.
                reader.Read();
                if (reader.TokenType != JsonTokenType.EndArray)
                {
                    throw new JsonException();
                }
            }

            // Reached only when input ends before the outer array closes.
            throw new JsonException();
        }

        public override void Write(
            Utf8JsonWriter writer,
            (CodeReviewTargetTypeEnum, long)[] value,
            JsonSerializerOptions options)
        {
            throw new NotSupportedException();
        }
    }
}
