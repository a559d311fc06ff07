/*
 * Returns a list of database error strings as a 32-bit count followed by each string. For example,
 * a list of two errors is written as 2 and then both strings in list order.
 */
using System;
using System.Collections;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class DbErrorListResponseMessage : INetworkMessage
    {
        public byte Version = 0;

        public IList ErrorList;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteInt(ErrorList.Count);
            // The foreach casts every element to string, so the list must not be null and must
            // hold only strings.
            foreach (string Error in ErrorList)
                writer.WriteString(Error);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            int ErrorListSize = reader.ReadInt32();
            ErrorList = new ArrayList();

            // A count of zero leaves ErrorList as an empty ArrayList rather than null.
            if (ErrorListSize == 0)
                return;

            for(int i = 0; i < ErrorListSize; i++)
            {
                ErrorList.Add(reader.ReadString());
            }
        }
    }
}
