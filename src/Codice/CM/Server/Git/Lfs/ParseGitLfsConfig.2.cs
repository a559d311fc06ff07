/*
 * Finds the LFS endpoint URL in git-config-style lines. A single pass tracks the current section.
 * It keeps the last non-empty url under [lfs] and the last lfsurl under the origin remote, which
 * may be written as [remote "origin"] or [remote.origin]. The [lfs] value wins when both are
 * present, and null means neither was found.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Server.Git.Lfs
{
    internal static class ParseGitLfsConfig
    {
        internal const string FILE_NAME = ".lfsconfig";

        internal static string ParseLfsUrl(IEnumerable<string> lines)
        {
            // Keys that come before any section header are ignored, because the state starts as
            // Other.
            Section currentSection = Section.Other;
            string primaryLfsUrl = null;
            string fallbackLfsUrl = null;

            foreach (string rawLine in lines)
            {
                ReadOnlySpan<char> line = rawLine.AsSpan().Trim();
                if (line.IsEmpty || line[0] == '#' || line[0] == ';')
                    continue;

                if (line[0] == '[')
                {
                    currentSection = ParseSectionHeader(line);
                    continue;
                }

                int sep = line.IndexOf('=');
                // A value of 0 or less drops lines that have no '=' and lines that start with '=',
                // since neither has a key.
                if (sep <= 0)
                    continue;

                ReadOnlySpan<char> key = line.Slice(0, sep).Trim();
                ReadOnlySpan<char> value = Unquote(line.Slice(sep + 1).Trim());
                // An empty value, including "" after unquoting, never replaces a URL found
                // earlier.
                if (value.IsEmpty)
                    continue;

                if (currentSection == Section.Lfs
                    && key.Equals(URL_KEY, StringComparison.OrdinalIgnoreCase))
                {
                    primaryLfsUrl = value.ToString();
                    continue;
                }

                if (currentSection == Section.OriginRemote
                    && key.Equals(LFS_URL_KEY, StringComparison.OrdinalIgnoreCase))
                {
                    fallbackLfsUrl = value.ToString();
                }
            }

            return primaryLfsUrl ?? fallbackLfsUrl;
        }

        static Section ParseSectionHeader(ReadOnlySpan<char> line)
        {
            // A header without ']' switches to Other, so the keys after it are skipped until the
            // next valid header.
            int close = line.IndexOf(']');
            if (close < 0)
                return Section.Other;

            // For example, [ remote "origin" ] gives the header remote "origin", the name remote
            // and the subsection origin.
            ReadOnlySpan<char> header = line.Slice(1, close - 1).Trim();
            int quoteStart = header.IndexOf('"');
            if (quoteStart < 0)
                return ParseUnquotedSectionHeader(header);

            ReadOnlySpan<char> sectionName = header.Slice(0, quoteStart).Trim();
            ReadOnlySpan<char> sectionSubsection = header.Slice(quoteStart).Trim().Trim('"');

            // The section name is matched case-insensitively, but the subsection must match
            // "origin" exactly in its case.
            if (sectionName.Equals(REMOTE_SECTION, StringComparison.OrdinalIgnoreCase)
                && sectionSubsection.Equals(ORIGIN_SUBSECTION, StringComparison.Ordinal))
            {
                return Section.OriginRemote;
            }

            return Section.Other;
        }

        static Section ParseUnquotedSectionHeader(ReadOnlySpan<char> header)
        {
            if (header.Equals(LFS_SECTION, StringComparison.OrdinalIgnoreCase))
                return Section.Lfs;

            if (header.Equals(ORIGIN_REMOTE_SECTION, StringComparison.OrdinalIgnoreCase))
                return Section.OriginRemote;

            return Section.Other;
        }

        /// <summary>
        /// The quotes are removed only when a matching pair wraps the whole value, so a lone
        /// leading quote is kept.
        /// </summary>
        static ReadOnlySpan<char> Unquote(ReadOnlySpan<char> value)
        {
            if (value.Length >= 2
                && value[0] == '"'
                && value[value.Length - 1] == '"')
            {
                return value.Slice(1, value.Length - 2);
            }

            return value;
        }

        enum Section
        {
            Other,
            Lfs,
            OriginRemote
        }

        const string LFS_SECTION = "lfs";
        const string REMOTE_SECTION = "remote";
        const string ORIGIN_SUBSECTION = "origin";
        const string ORIGIN_REMOTE_SECTION = "remote.origin";
        const string URL_KEY = "url";
        const string LFS_URL_KEY = "lfsurl";
    }
}
