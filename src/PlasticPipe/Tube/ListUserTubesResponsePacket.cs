/*
 * Reply to the user tubes request. It has the same layout as the shared-with-user reply, but with
 * type byte 0x0e: an Int32 count, then a name and a connected flag per user. Read expects the type
 * byte to be consumed already, and Build stores the given list without copying it.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.Tube
{
    public class ListUserTubesResponsePacket
    {
        private const TubeMessagesTypes MessageType = TubeMessagesTypes.USER_TUBES_RESPONSE;

        internal static ListUserTubesResponsePacket Build(List<TubeUser> srcUsers)
        {
            ListUserTubesResponsePacket result = new ListUserTubesResponsePacket();
            result.Users = srcUsers;
            return result;
        }

        internal void Write(PlasticBinaryWriter writer)
        {
            writer.WriteByte((byte)MessageType);
            writer.WriteInt32(Users.Count);

            foreach (TubeUser user in Users)
            {
                writer.WriteString(user.Name);
                writer.WriteBool(user.Connected);
            }
        }

        public void Read(BinaryReader reader)
        {
            // A count of zero or less leaves Users as an empty list, never null.
            int tubesCount = reader.ReadInt32();
            Users = new List<TubeUser>();
            for (int i = 0; i < tubesCount; ++i)
            {
                TubeUser user = new TubeUser();
                user.Name = reader.ReadString();
                user.Connected = reader.ReadBoolean();
                Users.Add(user);
            }
        }

        public List<TubeUser> Users;
    }
}
