using System;

namespace Codice.Utils
{
    /// <summary>
    /// Span helpers the path code calls by this class name. Split enumerates the ranges between
    /// separators, empty ones included: "/a/b" gives 0..0, 1..2 and 3..4.
    /// </summary>
    public static class MemoryExtensions
    {
        public static System.MemoryExtensions.SpanSplitEnumerator<char> Split(
            ReadOnlySpan<char> source, char separator)
        {
            return System.MemoryExtensions.Split(source, separator);
        }
    }
}
