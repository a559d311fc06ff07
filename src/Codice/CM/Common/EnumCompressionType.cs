using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Type of compression or encryption to be used when a data packet is read
    /// or written.
    /// </summary>
    [Serializable]
    [Flags]
    public enum EnumCompressionType : short
    {
        /// <summary>
        /// No compression or encryption. The segment is sent as is.
        /// </summary>
        None = 0,
        COMPRESSION_NONE = None,
        enNone = None,
        /// <summary>
        /// Gzip std compression. Information about the file is attached so
        /// that it can be read from systems like Unix.
        /// </summary>
        Gzip = 1,
        /// <summary>
        /// ZLib compression. ZLib is the compression library that the SCM
        /// Server uses internally to compress and decompress segments.
        /// </summary>
        ZLib = 2,
        /// <summary>
        /// No compression or encryption. The real data to be returned
        /// is stored externally and the file stream is sent directly
        /// to the artifact receiver.
        /// </summary>
        NoneExternal = 256,
        /// <summary>
        /// AES 128 bits encryption. Since this is a symmetric encryption the
        /// password should be handled outside of Plastic itself.
        /// At the moment password will be sent via a header in the artifact.
        /// </summary>
        Aes128 = 512,

        /// <summary>
        /// AES 192 bits encryption. Since this is a symmetric encryption the
        /// password should be handled outside of Plastic itself.
        /// At the moment password will be sent via a header in the artifact.
        /// </summary>
        Aes192 = 1024,

        /// <summary>
        /// AES 256 bits encryption. Since this is a symmetric encryption the
        /// password should be handled outside of Plastic itself.
        /// At the moment password will be sent via a header in the artifact.
        /// </summary>
        Aes256 = 2048,
    }
}
