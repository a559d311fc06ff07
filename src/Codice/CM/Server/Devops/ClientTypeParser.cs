using System;

namespace Codice.CM.Server.Devops
{
    /// <summary>
    /// Provides parsing logic for converting various input representations into a <see cref="PlugType"/> enum instance.
    /// </summary>
    /// <remarks>
    /// This enum is parsed to be used in the CM server it not related to the type of plug the server is using
    /// to communicate with clients (e.g. ci plug (to support server ci protocol), issue tracker plug, notifier plug)
    /// </remarks>
    internal static class ClientTypeParser
    {
        /// <summary>
        /// Attempts to parse the input text as a <see cref="PlugType"/> enum member.
        /// </summary>
        /// <param name="typeText">A string representing the plug type. Supported values:
        /// "ci", "is", "nt" (parsed as short enum names) and any valid <see cref="PlugType"/> enum member name.</param>
        /// <param name="type">When this method returns, contains the parsed <see cref="PlugType"/> instance if the parse succeeded; otherwise, the default value.</param>
        /// <returns>
        /// True if the value was successfully parsed; otherwise, false.
        /// </returns>
        /// <remarks>
        /// For backward compatibility, also accepts short enum names ("ci", "is", "nt")
        /// and any valid <see cref="PlugType"/> enum member name.
        /// </remarks>
        internal static bool TryParse(string typeText, out PlugType type)
        {
            // The short codes match in any casing, so "CI" and "Nt" are accepted too.
            if ("ci".Equals(typeText, StringComparison.OrdinalIgnoreCase))
            {
                type = PlugType.ContinuousIntegration;
                return true;
            }

            if ("is".Equals(typeText, StringComparison.OrdinalIgnoreCase))
            {
                type = PlugType.IssueTracker;
                return true;
            }

            if ("nt".Equals(typeText, StringComparison.OrdinalIgnoreCase))
            {
                type = PlugType.Notifier;
                return true;
            }

            // Enum.TryParse ignores case, returns false for null, and also accepts numeric strings
            // such as "2" even when no member has that value. On failure, type is
            // default(PlugType).
            return Enum.TryParse(typeText, true, out type);
        }
    }
}
