/*
 * Sends an array of check-in exceptions that may be null. After the version byte, a bool flag
 * tells whether the array is null. If it is not, an int count follows, then each exception through
 * the shared check-in serializer.
 */
using System;
using System.Collections.Generic;
using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.Codice.CM.Common.Tree;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class CheckInExceptionArrayResponseMessage : INetworkMessage
    {
        public byte Version = 0;
        public CheckinException[] CheckInExceptionArray;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // The flag is true when the array is null, the opposite sense of a "present" flag.
            // Deserialize relies on this meaning.
            writer.WriteBool(CheckInExceptionArray == null);

            if (CheckInExceptionArray == null)
                return;

            writer.WriteInt(CheckInExceptionArray.Length);

            for (int i = 0; i < CheckInExceptionArray.Length; i++)
            {
                ItemHandlerMessagesSerialization.Checkin.SerializeCheckInException(
                    CheckInExceptionArray[i], writer);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            // A true flag means a null array was sent, so the field is left as it is and nothing
            // more is read.
            if (reader.ReadBoolean())
                return;

            // An empty array is sent as flag false and count 0, and comes back as an empty array
            // rather than null.
            int nExceptions = reader.ReadInt32();
            List<CheckinException> exceptions = new List<CheckinException>();

            for (int i = 0; i < nExceptions; i++)
            {
                exceptions.Add(
                    ItemHandlerMessagesSerialization.Checkin.DeserializeCheckInException(reader));
            }

            CheckInExceptionArray = exceptions.ToArray();
        }
    }
}
