/*
 * Leaves the header uncompressed on the given stream and wraps only the data in a zlib deflater at
 * level 1. The false flag keeps the zlib header and footer.
 */
using System.IO;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using Deflater = ICSharpCode.SharpZipLib.Zip.Compression.Deflater;

namespace Codice.Foreign
{
    public class GitServerStreamAdapter : IObjectBuilderStreamAdapter
    {
        public Stream PrepareStreamForHeader(Stream stream)
        {
            return stream;
        }

        public DeflaterOutputStream PrepareStreamForData(Stream stream)
        {
            return new DeflaterOutputStream(
                stream,
                new Deflater(1, false));
        }
    }
}
