/*
 * Exception whose message compares a file's size with a size limit, both rendered in 1024-based
 * units by BytesToString.
 */
using System;

namespace WebAdmin.WebApi.Exceptions
{
    public class FileTooLargeException : Exception
    {
        public FileTooLargeException(long maxSize, long actualSize)
            : base(GetMessage(maxSize, actualSize))
        {
        }

        public static string GetMessage(long maxSize, long actualSize)
        {
            return $"File size of {BytesToString(actualSize)} is greater than " +
                $"the limit of {BytesToString(maxSize)}";
        }

        static string BytesToString(long bytes)
        {
            string[] suffixes = { "B", "KB", "MB", "GB", "TB", "PB", "EB" };
            // Zero is handled first because the logarithm of zero is negative infinity.
            if (bytes == 0)
            {
                return $"0{suffixes[0]}";
            }

            // place is the power of 1024 at or below the value: 1536 bytes gives floor(1.06) = 1,
            // then 1536/1024 rounded to one decimal is 1.5, so "1.5KB".
            int place = (int)Math.Floor(Math.Log(bytes, 1024));
            double calculationResult = Math.Round(bytes / Math.Pow(1024, place), 1);
            return $"{calculationResult}{suffixes[place]}";
        }
    }
}
