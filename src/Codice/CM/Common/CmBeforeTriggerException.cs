using System;
using System.Runtime.Serialization;

namespace Codice.CM.Common
{
    /// <summary>
    /// Raised when a trigger fails; the message tells the trigger and its output.
    /// </summary>
    [Serializable]
    public class CmBeforeTriggerException : CmException
    {
        public CmBeforeTriggerException(string keyMessage, params object[] args)
            : base(keyMessage, args)
        {
        }

        public CmBeforeTriggerException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
