using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Codice.CM.Server.Devops
{
    /// <summary>
    /// Reads a bool field of a plug's configuration as ReadBooleanConfigFieldFromJson does: a JSON
    /// boolean, or "yes"/"no" as the web admin's configuration form writes its bool fields.
    /// </summary>
    internal class BooleanConfigFieldJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(bool);
        }

        public override object ReadJson(
            JsonReader reader,
            Type objectType,
            object existingValue,
            JsonSerializer serializer)
        {
            return ReadBooleanConfigFieldFromJson.Read(JToken.Load(reader));
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
