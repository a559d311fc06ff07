/*
 * Contract for downloading the files a diff view needs, given a default text encoding, then
 * querying each entry's coverage and size.
 */
using System.Text;

using Codice.CM.Client.Differences.Graphic;

namespace Codice.CM.Client.Differences
{
    public interface IBigFileDownloader
    {
        void DownloadFiles(DiffViewerData data, Encoding defaultEncoding);

        bool ContainsPath(EntryData entry);

        bool TryGetDownloadSize(EntryData entry, out long size);
    }
}
