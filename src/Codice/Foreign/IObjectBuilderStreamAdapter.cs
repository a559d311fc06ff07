using System.IO;

using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace Codice.Foreign
{
    /// <summary>
    /// Decides how a git object is written: the stream its header goes to, and the deflater its
    /// data goes through.
    /// </summary>
    public interface IObjectBuilderStreamAdapter
    {
        Stream PrepareStreamForHeader(Stream stream);
        DeflaterOutputStream PrepareStreamForData(Stream stream);
    }
}
