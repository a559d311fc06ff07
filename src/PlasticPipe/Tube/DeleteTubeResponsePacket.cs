/*
 * Reply to a delete-tube request. Write emits the type byte and the result byte, plus the error
 * message only for ERROR. Read expects the type byte to be consumed already and reads the message
 * only when the result is ERROR.
 */
using System.IO;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.Tube
{
    public class DeleteTubeResponsePacket
    {
        private const TubeMessagesTypes MessageType = TubeMessagesTypes.DELETE_TUBE_RESP;

        public static DeleteTubeResponsePacket BuildSuccessfulResponsePacket()
        {
            DeleteTubeResponsePacket result = new DeleteTubeResponsePacket();
            result.Result = TubeResultStatus.OK;
            return result;
        }

        public static DeleteTubeResponsePacket BuildFailedResponsePacket(string errorMsg)
        {
            DeleteTubeResponsePacket result = new DeleteTubeResponsePacket();
            result.Result = TubeResultStatus.ERROR;
            result.ErrorMsg = errorMsg;
            return result;
        }

        public void Write(PlasticBinaryWriter writer)
        {
            writer.WriteByte((byte)MessageType);
            writer.WriteByte((byte)Result);

            // A failure built with "gone" writes 0x0c, 0x01 and then the string. A success writes
            // only 0x0c and 0x00.
            if (Result.Equals(TubeResultStatus.ERROR))
                writer.WriteString(ErrorMsg);
        }

        public void Read(BinaryReader reader)
        {
            Result = (TubeResultStatus)reader.ReadByte();

            if (Result.Equals(TubeResultStatus.ERROR))
                ErrorMsg = reader.ReadString();
        }

        public TubeResultStatus Result;
        public string ErrorMsg;
    }
}
