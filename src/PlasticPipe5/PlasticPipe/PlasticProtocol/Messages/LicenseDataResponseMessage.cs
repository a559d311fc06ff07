/*
 * Response carrying license data. After the version header, the LicenseData fields are written in
 * a fixed order and read back in that order into a new LicenseData. The license type is mapped to
 * its own byte code rather than the enum value, and dates travel as tick counts.
 */
using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class LicenseDataResponseMessage : INetworkMessage
    {
        public byte Version = 0;
        public LicenseData LicenseData;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializeLicenseData(LicenseData, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            LicenseData = DeserializeLicenseData(reader);
        }

        static void SerializeLicenseData(LicenseData lic, PlasticBinaryWriter writer)
        {
            writer.WriteInt(lic.UserNumber);

            // Only the two limited types get codes 0 and 1; every other type, including
            // eltUnlimited, is written as 2.
            switch (lic.LicenseType)
            {
                case EnumLicenseType.eltLimitedDate:
                    writer.WriteByte(0);
                    break;
                case EnumLicenseType.eltLimitedDays:
                    writer.WriteByte(1);
                    break;
                default:
                    writer.WriteByte(2);
                    break;
            }

            writer.WriteInt(lic.Edition);
            // Only Ticks is sent, so the DateTime's Kind is lost; the reader builds dates with
            // Kind Unspecified.
            writer.WriteLong(lic.ExpirationDate.Ticks);
            writer.WriteInt(lic.NumberOfDays);
            writer.WriteString(lic.ClientName);
            writer.WriteLong(lic.GenerationDate.Ticks);
            writer.WriteLong(lic.Features);            
        }

        static LicenseData DeserializeLicenseData(PlasticBinaryReader reader)
        {
            LicenseData result = new LicenseData();

            result.UserNumber = reader.ReadInt32();

            byte licenseType = reader.ReadByte();

            // Any byte other than 0 or 1 maps to eltUnlimited, so an unknown code is read as
            // unlimited rather than rejected.
            switch (licenseType)
            {
                case 0:
                    result.LicenseType = EnumLicenseType.eltLimitedDate;
                    break;
                case 1:
                    result.LicenseType = EnumLicenseType.eltLimitedDays;
                    break;
                default:
                    result.LicenseType = EnumLicenseType.eltUnlimited;
                    break;
            }

            result.Edition = reader.ReadInt32();
            // The reads mirror the write order field by field; swapping any two would misalign
            // every field after them.
            result.ExpirationDate = new System.DateTime(reader.ReadInt64());
            result.NumberOfDays = reader.ReadInt32();
            result.ClientName = reader.ReadString();
            result.GenerationDate = new System.DateTime(reader.ReadInt64());
            result.Features = reader.ReadInt64();

            return result;
        }
    }
}
