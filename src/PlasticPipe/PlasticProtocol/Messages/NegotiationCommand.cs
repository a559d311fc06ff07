/*
 * Packs a negotiation command into one byte. The low seven bits hold the Command value and bit 7
 * marks that negotiation is finished. For example, SetFinishFlag(SupportsCommand) gives 128 | 3 =
 * 131; IsDone(131) is then true, and GetCommand(131) masks with 127 to recover 3.
 */
namespace PlasticPipe.PlasticProtocol.Messages
{
    public static class NegotiationCommand
    {
        public enum Command : byte
        {
            NoCommand = 0,
            Error = 1,
            MaxVersionSupportedByServer = 2,
            SupportsCommand = 3,
            ClientPleaseStartSsl = 4,
        }

        public static bool IsDone(byte command)
        {
            return ((command & OK_DONE_NEGOTIATION_COMMAND) == OK_DONE_NEGOTIATION_COMMAND);
        }

        public static Command GetCommand(byte command)
        {
            byte cmd = (byte)(command & CLEAN_OK_DONE);
            return (Command)cmd;
        }

        public static bool IsValid(byte command)
        {
            // Compares the raw byte without removing the finish flag, so a byte carrying that
            // flag, such as 131, falls outside the range.
            return (command >= (byte)Command.NoCommand &&
                command <= (byte)Command.SupportsCommand);
        }

        public static byte SetFinishFlag(Command cmd)
        {
            return (byte)(OK_DONE_NEGOTIATION_COMMAND | (byte)cmd);
        }

        const byte OK_DONE_NEGOTIATION_COMMAND = 1 << 7;
        const byte CLEAN_OK_DONE = 127;
    }
}
