/*
 * Extracts the LFS endpoint URL from the lines of a .lfsconfig file in one forward pass.
 * ParseLfsUrl remembers which section the latest header opened, using ParseSectionHeader and its
 * unquoted helper, and reads only the url key under lfs and the lfsurl key under the origin
 * remote; all other sections and keys are ignored. The result prefers the lfs value, falls back to
 * the remote one, and is null when neither appears.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Server.Git.Lfs
{
    internal static class ParseGitLfsConfig
    {
        internal const string FILE_NAME = ".lfsconfig";

        // https://github.com/git-lfs/git-lfs/blob/v3.7.1/config/git_config.go#L45
        // reads lfs.url
        const string LFS_SECTION = "lfs";
        const string URL_KEY = "url";

        // https://github.com/git-lfs/git-lfs/blob/v3.7.1/config/config.go#L183-L186
        // fallback default server URL, derived from remote.origin.lfsurl
        const string REMOTE_SECTION = "remote";
        const string ORIGIN_SUBSECTION = "origin";
        const string ORIGIN_REMOTE_SECTION = "remote.origin";
        const string LFS_URL_KEY = "lfsurl";

        internal static string ParseLfsUrl(IEnumerable<string> lines)
        {
            // Keys that come before any header belong to no section, so they are ignored.
            Section section = Section.Other;
            string lfsUrl = null;
            string remoteOriginUrl = null;

            foreach (string rawLine in lines)
            {
                ReadOnlySpan<char> line = rawLine.AsSpan().Trim();

                if (line.IsEmpty || line[0] == '#' || line[0] == ';')
                    continue;

                if (line[0] == '[')
                {
                    section = ParseSectionHeader(line);
                    continue;
                }

                int equalIndex = line.IndexOf('=');
                // Skips lines with no '=' and lines whose key would be empty, such as "=x".
                if (equalIndex <= 0)
                    continue;

                ReadOnlySpan<char> key = line.Slice(0, equalIndex).Trim();
                ReadOnlySpan<char> value = Unquote(line.Slice(equalIndex + 1).Trim());

                // An empty value, including a quoted "", never overwrites an earlier one;
                // otherwise a later assignment of the same key replaces the earlier one.
                if (value.IsEmpty)
                    continue;

                if (section == Section.Lfs && key.Equals(URL_KEY.AsSpan(), StringComparison.OrdinalIgnoreCase))
                    lfsUrl = value.ToString();
                else if (section == Section.OriginRemote && key.Equals(LFS_URL_KEY.AsSpan(), StringComparison.OrdinalIgnoreCase))
                    remoteOriginUrl = value.ToString();
            }

            // git-lfs uses lfs.url when set, otherwise the default endpoint
            // built from the remote.origin.lfsurl fallback.
            return lfsUrl ?? remoteOriginUrl;
        }

        // git-lfs accepts both the subsection form [remote "origin"] and the
        // dot form [remote.origin]; case-insensitive per git-config rules.
        static Section ParseSectionHeader(ReadOnlySpan<char> line)
        {
            int closingBracket = line.IndexOf(']');
            // A header without ']' still resets the section to Other, so the keys after it are
            // dropped until the next header.
            if (closingBracket < 0)
                return Section.Other;

            ReadOnlySpan<char> header = line.Slice(1, closingBracket - 1).Trim();
            int quoteIndex = header.IndexOf('"');

            if (quoteIndex < 0)
                return ParseUnquotedSectionHeader(header);

            ReadOnlySpan<char> sectionName = header.Slice(0, quoteIndex).Trim();
            // For [remote "origin"] the header is remote "origin": quoteIndex 7 gives section
            // remote and subsection origin. The subsection match is case-sensitive, unlike the
            // section name.
            ReadOnlySpan<char> subsection = header.Slice(quoteIndex).Trim().Trim('"');

            if (sectionName.Equals(REMOTE_SECTION.AsSpan(), StringComparison.OrdinalIgnoreCase) &&
                subsection.Equals(ORIGIN_SUBSECTION.AsSpan(), StringComparison.Ordinal))
                return Section.OriginRemote;

            return Section.Other;
        }

        static Section ParseUnquotedSectionHeader(ReadOnlySpan<char> header)
        {
            if (header.Equals(LFS_SECTION.AsSpan(), StringComparison.OrdinalIgnoreCase))
                return Section.Lfs;

            if (header.Equals(ORIGIN_REMOTE_SECTION.AsSpan(), StringComparison.OrdinalIgnoreCase))
                return Section.OriginRemote;

            return Section.Other;
        }

        static ReadOnlySpan<char> Unquote(ReadOnlySpan<char> value)
        {
            // Removes exactly one surrounding pair of double quotes; a lone quote or unbalanced
            // quotes are left as they are.
            if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
                return value.Slice(1, value.Length - 2);

            return value;
        }

        enum Section
        {
            Other,
            Lfs,
            OriginRemote
        }
    }
}
