/*
 * Byte codes for tube messages, written as the first byte of each packet, and the status byte
 * carried by responses. These values travel on the wire, so both ends must use the same numbers.
 */
namespace PlasticPipe.Tube
{
    public enum TubeMessagesTypes : byte
    {
        CREATE_CONTROL_CONN = 0x01,
        CREATE_CONTROL_CONN_RESP = 0x02,
        CREATE_DATA_CONN = 0x03,
        CLIENT_CREATE_DATA_CONN = 0x04,
        CREATE_DATA_CONN_ACK = 0x05,
        CREATE_DATA_CONN_RESP = 0x06,
        OPEN_TUBE_SESSION = 0x07,
        OPEN_TUBE_SESSION_RESP = 0x08,
        CREATE_TUBE = 0x09,
        CREATE_TUBE_RESP = 0x0a,
        DELETE_TUBE = 0x0b,
        DELETE_TUBE_RESP = 0x0c,
        USER_TUBES = 0x0d,
        USER_TUBES_RESPONSE = 0x0e,
        SHARED_WITH_USER_TUBES = 0x0f,
        SHARED_WITH_USER_TUBES_RESPONSE = 0x10,
        KEEP_ALIVE_CONTROL_CONN = 0x11,
    }

    public enum TubeResultStatus : byte
    {
        OK = 0x00,
        ERROR = 0x01,
    }
}
