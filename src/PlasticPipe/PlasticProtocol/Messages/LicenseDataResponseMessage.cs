/*
 * Sends license details as fixed fields. The order is user count, a one-byte license type,
 * edition, expiration ticks, number of days, client name, generation ticks and feature bits. The
 * license type is mapped to its own byte codes 0, 1 and 2 rather than sent as the enum value. Both
 * directions fall back to unlimited for anything unknown.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class LicenseDataResponseMessage : INetworkMessage
    {
        public byte Version;
        public LicenseData LicenseData;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializeLicenseData(LicenseData, writer);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            LicenseData = DeserializeLicenseData(reader);
        }

        static void SerializeLicenseData(LicenseData lic, Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            writer.WriteInt32(lic.UserNumber);

            // The explicit codes keep the wire value independent of the enum's numbering. Any
            // other license type is sent as 2.
            switch (lic.LicenseType)
            {
                case EnumLicenseType.eltLimitedDate:
                    writer.WriteByte(0);
                    break;
                case EnumLicenseType.eltLimitedDays:
                    writer.WriteByte(1);
                    break;
                case EnumLicenseType.eltUnlimited:
                    writer.WriteByte(2);
                    break;
                default:
                    writer.WriteByte(2);
                    break;
            }

            writer.WriteInt32(lic.Edition);
            // Dates travel as DateTime.Ticks. On the read side, new DateTime(ticks) restores the
            // same tick count but with Kind Unspecified, and 0 ticks reads back as
            // DateTime.MinValue.
            writer.WriteInt64(lic.ExpirationDate.Ticks);
            writer.WriteInt32(lic.NumberOfDays);
            writer.WriteString(lic.ClientName);
            writer.WriteInt64(lic.GenerationDate.Ticks);
            writer.WriteInt64(lic.Features);
        }

        static LicenseData DeserializeLicenseData(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            LicenseData lic = new LicenseData();

            // The field order here must match SerializeLicenseData, since the stream carries no
            // field names.
            lic.UserNumber = reader.ReadInt32();

            byte lictype = reader.ReadByte();

            // A byte other than 0, 1 or 2, such as 7, is read as eltUnlimited, so this switch
            // never throws on an unknown code.
            switch (lictype)
            {
                case 0:
                    lic.LicenseType = EnumLicenseType.eltLimitedDate;
                    break;
                case 1:
                    lic.LicenseType = EnumLicenseType.eltLimitedDays;
                    break;
                case 2:
                    lic.LicenseType = EnumLicenseType.eltUnlimited;
                    break;
                default:
                    lic.LicenseType = EnumLicenseType.eltUnlimited;
                    break;
            }

            lic.Edition = reader.ReadInt32();
            lic.ExpirationDate = new DateTime(reader.ReadInt64());
            lic.NumberOfDays = reader.ReadInt32();
            lic.ClientName = reader.ReadString();
            lic.GenerationDate = new DateTime(reader.ReadInt64());
            lic.Features = reader.ReadInt64();

            return lic;
        }
    }
}
