/*
 * Writes and reads credentials and SEIDs in a compact binary form. Credentials are a presence
 * flag, a SEID and a mode byte. A SEID is a data string, a group flag and a password string.
 * Arrays are a count followed by each SEID.
 */
using System.Collections.Generic;

namespace PlasticPipe5.Codice.CM.Common.Serialization
{
    public class SerializedSecurityObjectManager
    {
        public static void SerializeCredentials(
            Credentials authentication, PlasticBinaryWriter writer)
        {
            if (authentication == null)
            {
                writer.WriteBool(false);
                return;
            }

            writer.WriteBool(true);
            SerializeSEID(authentication.User, writer);
            writer.WriteByte((byte)authentication.Mode);
        }

        public static Credentials DeserializeCredentials(
            PlasticBinaryReader reader)
        {
            if (!reader.ReadBoolean())
                return null;

            SEID user = DeserializeSEID(reader);
            SEIDWorkingMode mode = (SEIDWorkingMode)reader.ReadByte();

            return new Credentials(user, mode);
        }

        public static void SerializeSEID(SEID seid, PlasticBinaryWriter writer)
        {
            // A null SEID is written as an empty-named group with an empty password, the
            // combination that DeserializeSEID turns back into null. A real SEID with exactly
            // those values also reads back as null.
            if (seid == null)
                seid = new SEID(string.Empty, true, string.Empty);

            // Null Data or Password is written as an empty string, so it reads back as empty, not
            // null.
            writer.WriteString(seid.Data == null ? string.Empty : seid.Data);
            writer.WriteBool(seid.IsGroup);
            writer.WriteString(seid.Password == null ? string.Empty : seid.Password);
        }

        public static SEID DeserializeSEID(PlasticBinaryReader reader)
        {
            string data = reader.ReadString();
            bool bIsGroup = reader.ReadBoolean();
            string password = reader.ReadString();

            if (bIsGroup && data == string.Empty && password == string.Empty)
                return null;

            return new SEID(data, bIsGroup, password);
        }

        public static void SerializeSEIDArray(SEID[] seids, PlasticBinaryWriter writer)
        {
            // The array itself must be non-null. Null entries are allowed and round-trip as null.
            writer.WriteInt(seids.Length);
            for (int i = 0; i < seids.Length; i++)
            {
                SerializeSEID(seids[i], writer);
            }
        }

        public static SEID[] DeserializeSEIDArray(PlasticBinaryReader reader)
        {
            int c = reader.ReadInt32();
            List<SEID> seids = new List<SEID>();

            for (int i = 0; i < c; i++)
            {
                seids.Add(DeserializeSEID(reader));
            }

            return seids.ToArray();
        }
    }
}
