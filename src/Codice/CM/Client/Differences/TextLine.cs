/*
 * Holds one line of file text, with the encoding used to turn it back into bytes and the
 * comparison method used to decide equality. Equals and GetHashCode both use a hash of the
 * comparable content, cached until SetComparisonMethodType clears it. Static helpers detect and
 * extract the line's end-of-line sequence so that TextFile can rebuild files. A LineComparable
 * split of the line can be cached here; TextBlockGroup takes it once and then clears it.
 */
using System;
using System.Text;

namespace Codice.CM.Client.Differences
{
    // Provides a line of text that can be compared for differences.
    public class TextLine : BaseLine, IDiffLine
    {
        /// <summary>
        /// With a null encoding, GetRawContent writes each char as a single byte instead of
        /// encoding it.
        /// </summary>
        public TextLine(string content) : this (
            content, ComparisonMethodTypes.NotIgnore, null)
        {
        }

        /// <summary>
        /// Only the first length bytes of the buffer are decoded, because TextFile reuses a larger
        /// line buffer for every line.
        /// </summary>
        public TextLine(
            byte[] binaryContent, int length, ComparisonMethodTypes comparisonMethod, Encoding encoding) : this(
                GetContent(binaryContent, length, encoding), comparisonMethod, encoding)
        {
        }

        public TextLine(string content, ComparisonMethodTypes comparisonMethod, Encoding encoding) : base(content, comparisonMethod)
        {
            mEncoding = encoding;
        }

        public bool IsDeleted
        {
            get
            {
                // At least one char must follow the two 255 chars, so content of exactly two such
                // chars is not treated as deleted. SaveAs skips deleted lines.
                if (Content.Length > 2 &&
                    Content[0] == 255 &&
                    Content[1] == 255)
                {
                    return true;
                }

                return false;
            }
        }

        // Public Methods ---------------------------------------------------

        /// <summary>
        /// Returns the hash code of the comparable line content.
        /// </summary>
        public override int GetHashCode()
        {
            // Kept in step with Equals, so lines that are equal under the comparison method hash
            // the same.
            return GetComparisonHashCode();
        }

        public static bool HasEol(string line)
        {
            if (line.Length == 0)
                return false;

            char lastChar = line[line.Length - 1];
            return lastChar == '\r' || lastChar == '\n';
        }

        public static string GetEolFromString(string line)
        {
            if (line.Length == 0)
                return string.Empty;

            char lastChar = line[line.Length - 1];
            if (lastChar == '\r')
                return "\r";

            if (lastChar != '\n')
                return string.Empty;

            // For example, "ab\r\n" gives "\r\n", "ab\n" gives "\n", "ab\r" gives "\r" and "ab"
            // gives "".
            if (line.Length > 1 && line[line.Length - 2] == '\r')
                return "\r\n";

            return "\n";
        }

        // Private Methods --------------------------------------------------------

        static string GetContent(
            byte[] binaryContent, int length, Encoding encoding)
        {
            if (encoding != null)
                return encoding.GetString(binaryContent, 0, length);

            return GetRawString(binaryContent, 0, length);
        }

        static string GetRawString(byte[] target, int start, int len)
        {
            char[] chars = new char[len];
            for (int i = 0; i < len; ++i)
            {
                // Each byte becomes the char with the same value, for example byte 0xE9 becomes
                // U+00E9. This mirrors the null-encoding path of GetRawContent.
                chars[i] = (char)target[start + i];
            }

            return new string(chars, 0, len);
        }

        /// <summary>
        /// Get the raw bytes from line content optionally including encoding preamble.
        /// </summary>
        public byte[] GetRawContent(
            bool includeEncodingPreamble, string forcedEol)
        {
            // The forced EOL is appended before encoding, so it is written with the line's
            // encoding. TextFile passes an empty string for the last line.
            string content = mContent + forcedEol;
            if (mEncoding != null)
            {
                return GetPreambledContent(content, includeEncodingPreamble);
            }

            return GetRawBytes(content);
        }

        /// <summary>
        /// Sets the comparison method and resets the cached comparison hash.
        /// </summary>
        public void SetComparisonMethodType(
             ComparisonMethodTypes comparisonMethod)
        {
            mComparisonMethod = comparisonMethod;
            // Clearing the hash makes the next Equals or GetHashCode recompute it under the new
            // method.
            mComparisonHashCode = -1;
        }

        public override bool Equals(object obj)
        {
            TextLine line = obj as TextLine;
            if (line == null)
            {
                return false;
            }

            return GetComparisonHashCode() == line.GetComparisonHashCode();
        }

        public void CachePrecalculatedWords(LineComparable lineByWords)
        {
            mPrecalculatedWords = lineByWords;
        }

        public LineComparable GetPrecalculatedWords()
        {
            return mPrecalculatedWords;
        }

        public void CleanPrecalculatedWords()
        {
            mPrecalculatedWords = null;
        }

        internal void SetEncoding(System.Text.Encoding encoding)
        {
            mEncoding = encoding;
        }

        internal System.Text.Encoding GetEncoding() { return mEncoding; }

        internal ComparisonMethodTypes GetComparisonMethod() { return mComparisonMethod; }

        private byte[] GetPreambledContent(string content, bool includePreamble)
        {
            byte[] result = mEncoding.GetBytes(content);
            if (!includePreamble)
            {
                return result;
            }

            byte[] preamble = mEncoding.GetPreamble();
            if (preamble.Length == 0)
            {
                return result;
            }

            // The preamble is written only once, ahead of the content; SaveAs requests it only for
            // the first line.
            byte[] contentWithPreamble = new byte[result.Length + preamble.Length];

            preamble.CopyTo(contentWithPreamble, 0);
            result.CopyTo(contentWithPreamble, preamble.Length);

            return contentWithPreamble;
        }

        private int GetComparisonHashCode()
        {
            if (mComparisonHashCode == -1)
            {
                mComparisonHashCode =
                    CalculateComparableContent(
                        Content, mComparisonMethod).GetHashCode();
            }

            return mComparisonHashCode;
        }

        int mComparisonHashCode = -1; // -1 means not initialized

        System.Text.Encoding mEncoding;

        // Permits to store the words of the line to prevent divide this line every time
        LineComparable mPrecalculatedWords;
    }
}
