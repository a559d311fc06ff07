/*
 * Reports a call-context message whose leading version byte the reader does not accept, keeping
 * the range supplied by the thrower and the rejected version for the caller to inspect.
 */
using System;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CmCallContextMessageVersionNotSupportedException : Exception
    {
        public byte MinVersionSupported;
        public byte MaxVersionSupported;
        public byte VersionNotSupported;

        public CmCallContextMessageVersionNotSupportedException(
            byte minVersionSupported,
            byte maxVersionSupported,
            byte versionNotSupported)
        {
            MinVersionSupported = minVersionSupported;
            MaxVersionSupported = maxVersionSupported;
            VersionNotSupported = versionNotSupported;
        }
    }
}
