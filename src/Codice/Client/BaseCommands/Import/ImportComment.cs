/*
 * Shortens comments longer than the limit (1000 in GetComment). If the last kept character is a
 * high surrogate, the cut moves one place earlier so that the surrogate pair is not split.
 */
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Import
{
    public static class ImportComment
    {
        public static string GetComment(string comment)
        {
            return CutComment(comment, 1000);
        }

        public static string CutComment(string comment, int maxLength)
        {
            if (comment.Length <= maxLength)
                return comment;

            int maxIndex = maxLength;
            if (char.IsHighSurrogate(comment[maxLength - 1]))
                maxIndex--;

            return comment.Substring(0, maxIndex);
        }
    }
}
