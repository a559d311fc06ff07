/*
 * Reads LZ4 compression and decompression times, in milliseconds, from the PlasticLz4Stream layer
 * inside a PlasticBinaryWriter's stream stack. Each method repeats the same lookup: the writer's
 * inner stream must be a StreamStack holding that layer. If either is missing, the time reported
 * is 0 rather than an error.
 */
namespace PlasticPipe.PlasticProtocol
{
    using Codice.CM.Common.Serialization;

    using PlasticPipe;
    using PlasticPipe.PlasticProtocol.Lz4;

    public static class GetLz4Times
    {
        /// <summary>
        /// Fills both times from a single lookup; both outputs are set to 0 on the path where no
        /// LZ4 layer is found, so callers need no separate check.
        /// </summary>
        internal static void FromWriter(PlasticBinaryWriter writer, out long compressMsec, out long uncompressMsec)
        {
            StreamStack ss = writer.GetInnerStream() as StreamStack;

            PlasticLz4Stream lz4Ss = null;

            if (ss != null)
                lz4Ss = (PlasticLz4Stream)ss.GetStream(typeof(PlasticLz4Stream));

            if (lz4Ss == null)
            {
                compressMsec = 0;
                uncompressMsec = 0;
                return;
            }

            compressMsec = lz4Ss.GetCompressTimeMsec();
            uncompressMsec = lz4Ss.GetUncompressTimeMsec();
        }

        public static long FromWriterCompressMsec(PlasticBinaryWriter writer)
        {
            StreamStack ss = writer.GetInnerStream() as StreamStack;

            PlasticLz4Stream lz4Ss = null;

            if (ss != null)
                lz4Ss = (PlasticLz4Stream)ss.GetStream(typeof(PlasticLz4Stream));

            if (lz4Ss == null)
            {
                return 0;
            }

            return lz4Ss.GetCompressTimeMsec();
        }

        public static long FromWriterUncompressMsec(PlasticBinaryWriter writer)
        {
            StreamStack ss = writer.GetInnerStream() as StreamStack;

            PlasticLz4Stream lz4Ss = null;

            if (ss != null)
                lz4Ss = (PlasticLz4Stream)ss.GetStream(typeof(PlasticLz4Stream));

            if (lz4Ss == null)
            {
                return 0;
            }

            return lz4Ss.GetUncompressTimeMsec();
        }
    }
}
