/*
 * Creates TextFile comparables for similarity matching. The comparison method is fixed in the
 * constructor, and encodings come from a per-instance CachedEncodingProvider, so asking again for
 * the same path reuses the detected encoding.
 */
using Codice.CM.Client.Differences;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    internal class SimilarityMatcherTxtDiffComparableBuilder
    {
        internal SimilarityMatcherTxtDiffComparableBuilder(bool bIgnoreEolAndWhitespaces)
        {
            mComparisonMethod = bIgnoreEolAndWhitespaces ?
                ComparisonMethodTypes.IgnoreEOLandWhitespaces :
                ComparisonMethodTypes.ExactMatch;
        }

        internal TextFile BuildDiffComparable(string path)
        {
            return new TextFile(
                path,
                mComparisonMethod,
                mEncodingProvider.GetEncoding(path));
        }

        ComparisonMethodTypes mComparisonMethod;
        CachedEncodingProvider mEncodingProvider = new CachedEncodingProvider();
    }
}
