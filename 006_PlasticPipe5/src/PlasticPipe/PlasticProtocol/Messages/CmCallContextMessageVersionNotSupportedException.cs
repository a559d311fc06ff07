/*
 * An exception for a full call-context message whose version was rejected. It carries the
 * supported range and the rejected version, sets no message text, and leaves callers to read its
 * three public fields.
 */
using System;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CmCallContextMessageVersionNotSupportedException : Exception
    {
        public CmCallContextMessageVersionNotSupportedException(byte minVersionSupported,
            byte maxVersionSupported,
            byte versionNotSupported)
        {
            MinVersionSupported = minVersionSupported;
            MaxVersionSupported = maxVersionSupported;
            VersionNotSupported = versionNotSupported;
        }

        public byte MinVersionSupported;
        public byte MaxVersionSupported;
        public byte VersionNotSupported;
    }
}
