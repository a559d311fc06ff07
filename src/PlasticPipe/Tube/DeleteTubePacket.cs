/*
 * Request to delete the tube between a source user and a destination user. Write emits the message
 * type byte, then both names. Read expects the type byte to be consumed already and reads only the
 * two names.
 */
using System.IO;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.Tube
{
    public class DeleteTubePacket
    {
        private const TubeMessagesTypes MessageType = TubeMessagesTypes.DELETE_TUBE;

        public static DeleteTubePacket Build(
            string srcUser,
            string dstUser)
        {
            DeleteTubePacket result = new DeleteTubePacket();
            result.SrcUser = srcUser;
            result.DstUser = dstUser;
            return result;
        }

        public void Write(PlasticBinaryWriter writer)
        {
            writer.WriteByte((byte)MessageType);
            writer.WriteString(SrcUser);
            writer.WriteString(DstUser);
        }

        public void Read(BinaryReader reader)
        {
            SrcUser = reader.ReadString();
            DstUser = reader.ReadString();
        }

        public string SrcUser;
        public string DstUser;
    }
}
