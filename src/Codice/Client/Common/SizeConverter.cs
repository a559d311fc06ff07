using System;
using System.Globalization;

namespace Codice.Client.Common
{
    public static class SizeConverter
    {
        /// <summary>
        /// Shows a byte count in the largest base-1024 unit that keeps the value at 1 or more,
        /// rounded to two decimals: 1536 gives "1.5 KB", 0 gives "0 bytes".
        /// </summary>
        public static string ConvertToSizeString(long size)
        {
            if (Math.Abs(size) < 1024)
                return string.Format(CultureInfo.InvariantCulture, "{0} bytes", size);

            double value = size;
            int unit = 0;
            while (Math.Abs(value) >= 1024 && unit < mUnits.Length - 1)
            {
                value /= 1024;
                unit++;
            }

            return string.Format(
                CultureInfo.InvariantCulture, "{0:0.##} {1}", value, mUnits[unit]);
        }

        static readonly string[] mUnits = { "bytes", "KB", "MB", "GB", "TB", "PB", "EB" };
    }
}
