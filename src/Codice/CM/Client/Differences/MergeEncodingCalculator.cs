/*
 * Chooses the text encoding for a three-way merge result. CalculateResultEncoding compares the
 * base encoding with the left and right contributor encodings: if one side kept the base encoding,
 * the other side's encoding wins. Otherwise it falls back to preferring UTF-16, then UTF-8, then
 * UTF-7. GetContributorEncoding only passes a contributor's path and fallback encoding on to
 * EncodingManager.
 */
using System.Text;

using Codice.Client.Common;

namespace Codice.CM.Client.Differences
{
    public static class MergeEncodingCalculator
    {
        public static Encoding GetContributorEncoding(
            string contributorPath,
            Encoding defaultEncoding)
        {
            return EncodingManager.CalcFileEncoding(contributorPath, defaultEncoding, false);
        }

        public static Encoding CalculateResultEncoding(
            Encoding baseEncoding,
            Encoding leftEncoding,
            Encoding rightEncoding)
        {
            // The left side matches the base, so any change of encoding came from the right side.
            // For example, base UTF-8, left UTF-8 and right UTF-16 gives UTF-16. The same applies
            // when all three are null.
            if (baseEncoding == leftEncoding)
            {
                return rightEncoding;
            }

            if (baseEncoding == rightEncoding)
            {
                return leftEncoding;
            }

            if (leftEncoding == rightEncoding)
            {
                return rightEncoding;
            }

            if (leftEncoding == null)
            {
                return rightEncoding;
            }

            if (rightEncoding == null)
            {
                return leftEncoding;
            }

            // Left and right can't be null here, because the two checks above returned first. Code
            // pages are compared because encodings that are not the same object can still share a
            // code page.
            if (baseEncoding != null)
            {
                if (baseEncoding.CodePage == leftEncoding.CodePage)
                {
                    return rightEncoding;
                }

                if (baseEncoding.CodePage == rightEncoding.CodePage)
                {
                    return leftEncoding;
                }
            }

            if (rightEncoding is UnicodeEncoding)
            {
                return rightEncoding;
            }

            if (leftEncoding is UnicodeEncoding)
            {
                return leftEncoding;
            }

            if (rightEncoding is UTF8Encoding)
            {
                // When both sides are UTF-8, the variant without a byte-order mark is kept if the
                // left side uses it.
                if (leftEncoding == EncodingManager.UTF8WithoutBOM)
                {
                    return leftEncoding;
                }

                return rightEncoding;
            }

            if (leftEncoding is UTF8Encoding)
            {
                if (rightEncoding == EncodingManager.UTF8WithoutBOM)
                {
                    return rightEncoding;
                }

                return leftEncoding;
            }

            if (rightEncoding is UTF7Encoding)
            {
                return rightEncoding;
            }

            if (leftEncoding is UTF7Encoding)
            {
                return leftEncoding;
            }

            // Neither side has a Unicode encoding, so no result encoding is chosen.
            return null;
        }
    }
}
