/*
 * The client and server working modes reach the base CmAuthenticationException as the arguments of
 * the AUTHENTICATION_MODE_MISMATCH message. They are also stored in two fields, so callers can
 * read them as typed values through the properties.
 */
using System;
using System.Runtime.Serialization;

namespace Codice.CM.Common
{
    /// <summary>
    /// Raised when the client authenticates with a working mode other than the
    /// server's.
    /// </summary>
    [Serializable]
    public class CmAuthenticationMismatchException : CmAuthenticationException
    {
        public CmAuthenticationMismatchException(
            SEIDWorkingMode clientWorkingMode, SEIDWorkingMode serverWorkingMode)
            : base("AUTHENTICATION_MODE_MISMATCH", clientWorkingMode, serverWorkingMode)
        {
            mClientWorkingMode = clientWorkingMode;
            mServerWorkingMode = serverWorkingMode;
        }

        /// <summary>
        /// Only the base state is read back here. The two modes return inside the message arguments
        /// that CmException restores.
        /// </summary>
        public CmAuthenticationMismatchException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public SEIDWorkingMode ClientWorkingMode { get { return mClientWorkingMode; } }
        public SEIDWorkingMode ServerWorkingMode { get { return mServerWorkingMode; } }

        readonly SEIDWorkingMode mClientWorkingMode;
        readonly SEIDWorkingMode mServerWorkingMode;
    }
}
