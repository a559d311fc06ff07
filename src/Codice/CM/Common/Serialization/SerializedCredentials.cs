/*
 * Writes Credentials as a presence flag, followed, when the value is not null, by the user SEID
 * and the working mode as one byte. Reading them back must follow that same order.
 */
namespace Codice.CM.Common.Serialization
{
    public static class SerializedCredentials
    {
        public static void Serialize(Credentials authentication, PlasticBinaryWriter writer)
        {
            if (authentication == null)
            {
                writer.WriteBool(false);
                return;
            }

            writer.WriteBool(true);
            SerializedSEID.Serialize(authentication.User, writer);
            writer.WriteByte((byte)authentication.Mode);
        }

        public static Credentials Deserialize(PlasticBinaryReader reader)
        {
            if (!reader.ReadBoolean())
            {
                return null;
            }

            SEID user = SerializedSEID.Deserialize(reader);
            // The mode comes back from the single byte that Serialize wrote.
            SEIDWorkingMode mode = (SEIDWorkingMode)reader.ReadByte();

            return new Credentials(user, mode);
        }
    }
}
