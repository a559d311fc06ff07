/*
 * Line-ending conversion modes, stored as a byte, with None as zero.
 */
namespace Codice.Client.Common
{
    public enum EolConversion : byte
    {
        None,
        Auto,
        CR,
        LF,
        CRLF
    }
}
