/*
 * Request for the user tubes list; on the wire it is only the type byte 0x0d.
 */
using Codice.CM.Common.Serialization;

namespace PlasticPipe.Tube
{
    public class ListUserTubesPacket
    {
        private const TubeMessagesTypes MessageType = TubeMessagesTypes.USER_TUBES;

        public void Write(PlasticBinaryWriter writer)
        {
            writer.WriteByte((byte)MessageType);
        }
    }
}
