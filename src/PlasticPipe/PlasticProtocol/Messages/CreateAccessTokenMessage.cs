/*
 * Carries an optional description and, from version 1 on, an optional lifetime for a new access
 * token, writing and reading the fields in the same order with a presence flag before each
 * optional one.
 */
using System;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CreateAccessTokenMessage : INetworkMessage
    {
        public byte Version = 1;

        public string Description;
        public TimeSpan? Lifetime;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // The flag lets a null description round-trip: the reader only assigns Description
            // when the flag is true.
            writer.WriteBool(Description != null);
            if (Description != null)
                writer.WriteString(Description);

            // A version 0 message ends after the description, so any Lifetime is dropped when
            // writing as version 0.
            if (Version == 0)
            {
                return;
            }

            writer.WriteBool(Lifetime != null);

            if (Lifetime == null)
            {
                return;
            }

            // The lifetime travels as its tick count; one hour is 36,000,000,000 ticks, which the
            // reader turns back into the same TimeSpan.
            writer.WriteInt64(Lifetime.Value.Ticks);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);

            if (reader.ReadBoolean())
            {
                Description = reader.ReadString();
            }

            if (Version == 0)
            {
                return;
            }

            if (!reader.ReadBoolean())
            {
                return;
            }

            Lifetime = new TimeSpan(reader.ReadInt64());
        }
    }
}
