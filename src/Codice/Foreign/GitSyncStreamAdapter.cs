/*
 * Wraps the stream in a zlib deflater at level 1 before the header is written, so the header and
 * data share one compressed stream, as in a Git loose object.
 */
using System.IO;

using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using Deflater = ICSharpCode.SharpZipLib.Zip.Compression.Deflater;

namespace Codice.Foreign
{
    public class GitSyncStreamAdapter : IObjectBuilderStreamAdapter
    {
        public Stream PrepareStreamForHeader(Stream stream)
        {
            return new DeflaterOutputStream(
                stream,
                new Deflater(1, false));
        }

        public DeflaterOutputStream PrepareStreamForData(Stream stream)
        {
            // The cast only holds for the stream that PrepareStreamForHeader returned.
            return (DeflaterOutputStream)stream;
        }
    }
}
