/*
 * Request for the tubes shared with the user; on the wire it is only the type byte 0x0f.
 */
using Codice.CM.Common.Serialization;

namespace PlasticPipe.Tube
{
    public class ListTubesSharedWithUserPacket
    {
        private const TubeMessagesTypes MessageType = TubeMessagesTypes.SHARED_WITH_USER_TUBES;

        public void Write(PlasticBinaryWriter writer)
        {
            writer.WriteByte((byte)MessageType);
        }
    }
}
