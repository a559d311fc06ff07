/*
 * Writes a SEID as its data string, group flag and password string, and reads it back in that
 * order. Null is encoded as a group SEID with empty data and password, and Deserialize turns
 * exactly that combination back into null.
 */
using Codice.LogWrapper;

namespace Codice.CM.Common.Serialization
{
    public class SerializedSEID
    {
        public static void Serialize(
            SEID seid, PlasticBinaryWriter writer)
        {
            if (seid == null)
                seid = new SEID(string.Empty, true, string.Empty);

            writer.WriteString(seid.Data == null ? string.Empty : seid.Data);
            writer.WriteBool(seid.IsGroup);
            writer.WriteString(seid.Password == null ? string.Empty : seid.Password);
        }

        public static SEID Deserialize(PlasticBinaryReader reader)
        {
            string data = reader.ReadString();
            bool isGroup = reader.ReadBoolean();
            string password = reader.ReadString();

            if (isGroup && data == string.Empty && password == string.Empty)
                return null;

            return new SEID(data, isGroup, password);
        }
    }
}
