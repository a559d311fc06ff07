using System;

namespace Codice.CM.Server.VcsAccess
{
    internal static class IsSameGitRepository
    {
        internal static bool Check(string gitRepository, string otherGitRepository)
        {
            // A null or empty value on either side never matches, even when both are empty.
            if (string.IsNullOrEmpty(gitRepository) || string.IsNullOrEmpty(otherGitRepository))
                return false;

            if (string.Equals(gitRepository, otherGitRepository, StringComparison.OrdinalIgnoreCase))
                return true;

            Split(gitRepository, out ReadOnlySpan<char> thisHost, out ReadOnlySpan<char> thisPath);
            Split(otherGitRepository, out ReadOnlySpan<char> otherHost, out ReadOnlySpan<char> otherPath);

            return thisHost.Equals(otherHost, StringComparison.OrdinalIgnoreCase) &&
                   thisPath.Equals(otherPath, StringComparison.OrdinalIgnoreCase);
        }

        static void Split(string gitRepository, out ReadOnlySpan<char> host, out ReadOnlySpan<char> path)
        {
            ReadOnlySpan<char> repo = RemoveUserInfo(RemoveScheme(gitRepository.Trim().AsSpan()));

            // The first colon or slash ends the host; a colon covers both the scp-like host:path
            // form and host:port/path.
            int separatorIndex = repo.IndexOfAny(':', '/');
            // With no separator the whole remainder is the host and the path is empty.
            if (separatorIndex == -1)
            {
                host = repo;
                path = ReadOnlySpan<char>.Empty;
                return;
            }

            host = repo.Slice(0, separatorIndex);
            path = repo.Slice(separatorIndex + 1);

            // Only a port right after the host is stripped, and only when it is 443, 80 or 22, so
            // example.com:8080/r keeps 8080/r as its path and does not match example.com/r.
            if (repo[separatorIndex] == ':')
                path = RemoveDefaultPort(path);

            path = RemoveGitSuffix(path.TrimEnd('/'));
        }

        static ReadOnlySpan<char> RemoveScheme(ReadOnlySpan<char> gitRepository)
        {
            int schemeIndex = gitRepository.IndexOf(SCHEME_SEPARATOR, StringComparison.Ordinal);
            if (schemeIndex == -1)
                return gitRepository;

            return gitRepository.Slice(schemeIndex + SCHEME_SEPARATOR.Length);
        }

        static ReadOnlySpan<char> RemoveUserInfo(ReadOnlySpan<char> gitRepository)
        {
            int userInfoEndIndex = gitRepository.IndexOf('@');
            if (userInfoEndIndex == -1)
                return gitRepository;

            int pathStartIndex = gitRepository.IndexOf('/');
            // An @ that appears after the first slash belongs to the path, not to user info, so
            // the text is left as it is.
            if (pathStartIndex != -1 && pathStartIndex < userInfoEndIndex)
                return gitRepository;

            return gitRepository.Slice(userInfoEndIndex + 1);
        }

        static ReadOnlySpan<char> RemoveDefaultPort(ReadOnlySpan<char> path)
        {
            int pathStartIndex = path.IndexOf('/');
            // When no slash follows the port, as in example.com:443, the whole remainder is tested
            // and the path becomes empty.
            bool hasPort = IsDefaultPort(pathStartIndex == -1 ? path : path.Slice(0, pathStartIndex));
            if (!hasPort)
                return path;

            return pathStartIndex == -1
                ? ReadOnlySpan<char>.Empty
                : path.Slice(pathStartIndex + 1);
        }

        static bool IsDefaultPort(ReadOnlySpan<char> port)
        {
            // Ports are compared as exact text, so a value such as 0443 is not treated as a
            // default port.
            return port.SequenceEqual(HTTPS_PORT) ||
                   port.SequenceEqual(HTTP_PORT) ||
                   port.SequenceEqual(SSH_PORT);
        }

        static ReadOnlySpan<char> RemoveGitSuffix(ReadOnlySpan<char> path)
        {
            // The suffix test ignores case, so repo.GIT also loses its suffix, after trailing
            // slashes have been trimmed.
            if (!path.EndsWith(GIT_SUFFIX, StringComparison.OrdinalIgnoreCase))
                return path;

            return path.Slice(0, path.Length - GIT_SUFFIX.Length);
        }

        const string SCHEME_SEPARATOR = "://";
        const string GIT_SUFFIX = ".git";

        const string HTTPS_PORT = "443";
        const string HTTP_PORT = "80";
        const string SSH_PORT = "22";
    }
}
