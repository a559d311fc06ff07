using System;
using System.Runtime.Serialization;

namespace Codice.CM.Common
{
    /// <summary>
    /// Raised when a trigger fails; the message tells the trigger and its output.
    /// </summary>
    [Serializable]
    public class CmAfterTriggerException : CmException
    {
        public CmAfterTriggerException(string keyMessage, params object[] args)
            : base(keyMessage, args)
        {
        }

        public CmAfterTriggerException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
