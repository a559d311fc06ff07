/*
 * Try-pattern lookup of the downloaded content hash for a ChangedNode subtype.
 */
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial.SameData
{
    public interface IGetDownloadedContentHash<T> where T : ChangedNode
    {
        bool TryGet(T chg, out HashInfo downloadedContentHash);
    }
}
