/*
 * Reports a call-context change message whose version byte the reader does not accept. It records
 * which change kind failed, the supported range given by the thrower and the rejected version.
 */
using System;
using System.Collections.Generic;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CmCallContextChangeVersionNotSupportedException : Exception
    {
        public ChangeInCallContext Type;
        public byte MinVersionSupported;
        public byte MaxVersionSupported;
        public byte VersionNotSupported;

        public CmCallContextChangeVersionNotSupportedException(
            ChangeInCallContext type,
            byte minVersionSupported,
            byte maxVersionSupported,
            byte versionNotSupported)
        {
            Type = type;
            MinVersionSupported = minVersionSupported;
            MaxVersionSupported = maxVersionSupported;
            VersionNotSupported = versionNotSupported;
        }

        /// <summary>
        /// Returns the first exception in the list with the given change kind. It returns null when
        /// none matches or the list is empty, and a null list makes the foreach throw.
        /// </summary>
        public static CmCallContextChangeVersionNotSupportedException Get(
            ChangeInCallContext type, List<CmCallContextChangeVersionNotSupportedException> exceptions)
        {
            foreach (CmCallContextChangeVersionNotSupportedException ex in exceptions)
            {
                if (ex.Type == type)
                    return ex;
            }

            return null;
        }
    }
}
