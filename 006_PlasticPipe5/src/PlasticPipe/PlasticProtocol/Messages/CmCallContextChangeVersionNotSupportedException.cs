/*
 * An exception that names a call-context change kind whose version was rejected. It holds the
 * supported minimum and maximum and the rejected version. Get searches a list of these exceptions
 * for the entry that matches a given change kind.
 */
using System;
using System.Collections.Generic;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CmCallContextChangeVersionNotSupportedException : Exception
    {
        /// <summary>
        /// The base Exception constructor is called without a message, so the details exist only in
        /// the public fields.
        /// </summary>
        public CmCallContextChangeVersionNotSupportedException(ChangeInCallContext type,
            byte minVersionSupported,
            byte maxVersionSupported,
            byte versionNotSupported)
        {
            Type = type;
            MinVersionSupported = minVersionSupported;
            MaxVersionSupported = maxVersionSupported;
            VersionNotSupported = versionNotSupported;
        }

        public static CmCallContextChangeVersionNotSupportedException Get(
            ChangeInCallContext type, List<CmCallContextChangeVersionNotSupportedException> exceptions)
        {
            // Returns the first entry whose Type matches. An empty list or no match returns null,
            // and a null list throws from the foreach.
            foreach (CmCallContextChangeVersionNotSupportedException exception in exceptions)
            {
                if (exception.Type != type)
                    continue;

                return exception;
            }

            return null;
        }

        public ChangeInCallContext Type;

        public byte MinVersionSupported;
        public byte MaxVersionSupported;
        public byte VersionNotSupported;
    }
}
