/*
 * Writes and checks the one-byte method version that starts every message in this namespace.
 * Serialize writes the byte, and each DeserializeCheck* method reads one byte and either returns
 * it or throws MethodVersionNotSupportedException carrying the allowed range and the byte found.
 * That exception can be told its method through SetMethod so its text names it.
 * MethodNotFoundException reports an unknown method code.
 */
using System;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Static helpers with no state, so any message may call them from any thread.
    /// </summary>
    public static class MethodVersion
    {
        public const byte Version0 = 0;
        public const byte Version2 = 2;

        /// <summary>
        /// Writes exactly one byte, so a version must fit in 0 to 255.
        /// </summary>
        public static void Serialize(PlasticBinaryWriter writer, byte version)
        {
            writer.WriteByte(version);
        }

        /// <summary>
        /// Consumes one byte even when it throws, so the reader has already moved past the version.
        /// </summary>
        public static byte DeserializeCheckVersionZero(
            PlasticBinaryReader reader)
        {
            byte versionInStream = reader.ReadByte();

            // For example, a stream byte of 1 throws with min 0, max 0 and found 1.
            if (versionInStream != 0)
            {
                throw new MethodVersionNotSupportedException(0, 0,
                    versionInStream);
            }

            return versionInStream;
        }

        public static byte DeserializeCheckVersionOne(
            PlasticBinaryReader reader)
        {
            byte versionInStream = reader.ReadByte();

            if (versionInStream != 1)
            {
                throw new MethodVersionNotSupportedException(1, 1,
                    versionInStream);
            }

            return versionInStream;
        }

        /// <summary>
        /// Records the supported range and the rejected byte. Its message can be improved later by
        /// calling SetMethod.
        /// </summary>
        public class MethodVersionNotSupportedException : Exception
        {
            public readonly byte MinVersionSupported;
            public readonly byte MaxVersionSupported;
            public readonly byte VersionNotSupported;

            public MethodVersionNotSupportedException(
                byte minVersionSupported,
                byte maxVersionSupported,
                byte versionNotSupported)
            {
                MinVersionSupported = minVersionSupported;
                MaxVersionSupported = maxVersionSupported;
                VersionNotSupported = versionNotSupported;
            }

            public override string Message
            {
                get 
                { 
                    // While no method has been set and the value is still PlasticMethods.Unknow,
                    // the text leaves out the method name.
                    if (mMethod == PlasticMethods.Unknow)
                        return string.Format(
                            "The method version {0} is not supported. " +
                            "Minimum supported version {1}. " +
                            "Maximum supported version {2}.",
                            VersionNotSupported,
                            MinVersionSupported,
                            MaxVersionSupported);

                    return string.Format(
                        "The version {0} is not supported for method {1}. " +
                        "Minimum supported version {2}. " +
                        "Maximum supported version {3}.",
                        VersionNotSupported,
                        mMethod,
                        MinVersionSupported,
                        MaxVersionSupported);
                }
            }

            /// <summary>
            /// Called after the exception is built, so the code that catches it can add the method
            /// it knows about before the Message is read.
            /// </summary>
            public void SetMethod(PlasticMethods method)
            {
                mMethod = method;
            }

            /// <summary>
            /// Volatile, so a method set on one thread is seen by a thread that later reads
            /// Message.
            /// </summary>
            volatile PlasticMethods mMethod;
        }

        /// <summary>
        /// Accepts 0 or 1. For example, a byte of 2 throws with range 0 to 1 and found 2.
        /// </summary>
        public static byte DeserializeCheckVersionZeroOrOne(
            PlasticBinaryReader reader)
        {
            byte versionInStream = reader.ReadByte();

            if (versionInStream != 0 && versionInStream != 1)
            {
                throw new MethodVersionNotSupportedException(0, 1,
                    versionInStream);
            }

            return versionInStream;
        }

        /// <summary>
        /// General range check with both ends inclusive. For example, with min 1 and max 3 a byte
        /// of 3 passes and 4 throws.
        /// </summary>
        public static byte DeserializeCheckVersion(
            PlasticBinaryReader reader,
            byte minSupportedVersion,
            byte maxSupportedVersion)
        {
            byte versionInStream = reader.ReadByte();

            // If min is greater than max, every byte fails this check.
            if (versionInStream < minSupportedVersion ||
                versionInStream > maxSupportedVersion)
                throw new MethodVersionNotSupportedException(
                    minSupportedVersion, maxSupportedVersion,
                    versionInStream);

            return versionInStream;
        }

        /// <summary>
        /// Holds the raw 16-bit method code that was not recognised.
        /// </summary>
        public class MethodNotFoundException : Exception
        {
            public readonly UInt16 MethodNotFound;

            public MethodNotFoundException(UInt16 method)
            {
                MethodNotFound = method;
            }

            public override string Message
            {
                get
                {
                    // The code is cast to PlasticMethods only for display, so a value with no
                    // matching member prints as a number.
                    return string.Format("The method {0} is not supported.",
                        ((PlasticMethods)MethodNotFound).ToString());
                }
            }
        }
    }
}
