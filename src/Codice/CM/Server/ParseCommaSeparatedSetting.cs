/*
 * Splits a comma-separated setting into trimmed, non-empty items. Null or whitespace-only input
 * yields an empty array, and " a, ,b " gives ["a","b"].
 */
using System;

namespace Codice.CM.Server
{
    public static class ParseCommaSeparatedSetting
    {
        public static string[] Parse(string setting)
        {
            if (string.IsNullOrWhiteSpace(setting))
            {
                return Array.Empty<string>();
            }
            return setting.Split(
                ',',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries
            );
        }
    }
}
