/*
 * Writes a CmException as its key message, a 16-bit argument count and that many strings, and
 * reads the same layout back into a message id, parameters and a default message. Every argument
 * is sent as its ToString text, so the reader only ever gets strings.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    internal static class BaseCmExceptionSerializer
    {
        internal static void Serialize(
            CmException e,
            PlasticBinaryWriter writer)
        {
            writer.WriteString(e.KeyMessage);

            object[] exceptionArgs = e.GetExceptionArgsForSerialization();

            if (exceptionArgs == null)
            {
                // A null argument array goes out as count 0, which Deserialize turns back into a
                // null paramList and a null default message.
                writer.WriteInt16(0);
                return;
            }

            writer.WriteInt16((short)exceptionArgs.Length);

            for (int i = 0; i < exceptionArgs.Length; ++i)
                writer.WriteString(exceptionArgs[i].ToString());
        }

        internal static void Deserialize(
            PlasticBinaryReader reader,
            out string messageId,
            out object[] paramList,
            out string defaultMessage)
        {
            messageId = reader.ReadString();

            paramList = null;
            defaultMessage = null;

            short argsCount = reader.ReadInt16();

            if (argsCount == 0)
                return;

            paramList = new object[argsCount];

            for (int i = 0; i < argsCount; ++i)
                paramList[i] = reader.ReadString();

            // The received strings go to CmException twice: first to pull out a default message,
            // then to replace paramList with the exception arguments taken from the same list.
            defaultMessage = CmException.GetDefaultMessageFromSerializationArgs(paramList);

            paramList = CmException.GetExceptionArgsFromSerializationArgs(paramList);
        }
    }
}
