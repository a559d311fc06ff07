/*
 * Decides whether two Git remote urls name the same repository. The comparison ignores case, the
 * scheme, user info, a default port, trailing slashes and a .git suffix. Check first tries a plain
 * case-insensitive comparison. If that fails, Split reduces each url to a host and a path, and
 * Check compares both parts. Split trims the url, strips the scheme and user info, cuts at the
 * first ':' or '/', and then cleans the path.
 */
using System;

namespace Codice.CM.Server.VcsAccess
{
    static class IsSameGitRepository
    {
        internal static bool Check(string gitRepository, string otherGitRepository)
        {
            // Null or empty on either side is never a match, even when both sides are empty.
            if (string.IsNullOrEmpty(gitRepository) || string.IsNullOrEmpty(otherGitRepository))
                return false;

            if (string.Equals(
                    gitRepository,
                    otherGitRepository,
                    StringComparison.OrdinalIgnoreCase))
                return true;

            Split(gitRepository, out ReadOnlySpan<char> host, out ReadOnlySpan<char> path);
            Split(otherGitRepository, out ReadOnlySpan<char> otherHost, out ReadOnlySpan<char> otherPath);

            return MemoryExtensions.Equals(host, otherHost, StringComparison.OrdinalIgnoreCase) &&
                   MemoryExtensions.Equals(path, otherPath, StringComparison.OrdinalIgnoreCase);
        }

        static void Split(string gitRepository, out ReadOnlySpan<char> host, out ReadOnlySpan<char> path)
        {
            ReadOnlySpan<char> repository =
                RemoveUserInfo(RemoveScheme(MemoryExtensions.Trim(MemoryExtensions.AsSpan(gitRepository))));

            // The first ':' or '/' ends the host, so the scp-like "host:path" form and the
            // "host/path" form split the same way.
            int separatorIndex = MemoryExtensions.IndexOfAny(repository, ':', '/');

            if (separatorIndex == -1)
            {
                host = repository;
                path = ReadOnlySpan<char>.Empty;
                return;
            }

            host = repository.Slice(0, separatorIndex);
            path = repository.Slice(separatorIndex + 1);

            // Only after a ':' can the first path segment be a port. A non-default port such as
            // 8080 stays in the path, so "host:8080/org/repo" does not match "host/org/repo".
            if (repository[separatorIndex] == ':')
                path = RemoveDefaultPort(path);

            path = RemoveGitSuffix(MemoryExtensions.TrimEnd(path, '/'));
        }

        static ReadOnlySpan<char> RemoveScheme(ReadOnlySpan<char> gitRepository)
        {
            int schemeIndex = MemoryExtensions.IndexOf(
                gitRepository,
                MemoryExtensions.AsSpan(SCHEME_SEPARATOR),
                StringComparison.Ordinal);

            if (schemeIndex == -1)
                return gitRepository;

            return gitRepository.Slice(schemeIndex + SCHEME_SEPARATOR.Length);
        }

        static ReadOnlySpan<char> RemoveUserInfo(ReadOnlySpan<char> gitRepository)
        {
            int userInfoIndex = MemoryExtensions.IndexOf(gitRepository, '@');

            if (userInfoIndex == -1)
                return gitRepository;

            int pathSeparatorIndex = MemoryExtensions.IndexOf(gitRepository, '/');

            // An '@' after the first '/' belongs to the path, not to user info, so it is kept.
            if (pathSeparatorIndex != -1 && pathSeparatorIndex < userInfoIndex)
                return gitRepository;

            return gitRepository.Slice(userInfoIndex + 1);
        }

        static ReadOnlySpan<char> RemoveDefaultPort(ReadOnlySpan<char> path)
        {
            int pathSeparatorIndex = MemoryExtensions.IndexOf(path, '/');

            if (!IsDefaultPort(
                pathSeparatorIndex == -1 ? path : path.Slice(0, pathSeparatorIndex)))
                return path;

            if (pathSeparatorIndex != -1)
                return path.Slice(pathSeparatorIndex + 1);

            // A default port with nothing after it, as in "host:443", leaves an empty path.
            return ReadOnlySpan<char>.Empty;
        }

        static bool IsDefaultPort(ReadOnlySpan<char> port)
        {
            return MemoryExtensions.SequenceEqual(port, MemoryExtensions.AsSpan(HTTPS_PORT)) ||
                   MemoryExtensions.SequenceEqual(port, MemoryExtensions.AsSpan(HTTP_PORT)) ||
                   MemoryExtensions.SequenceEqual(port, MemoryExtensions.AsSpan(SSH_PORT));
        }

        static ReadOnlySpan<char> RemoveGitSuffix(ReadOnlySpan<char> path)
        {
            // The match ignores case, so ".GIT" is removed too. Trailing slashes were trimmed
            // first, so "repo.git/" also loses its suffix.
            if (!MemoryExtensions.EndsWith(
                    path, MemoryExtensions.AsSpan(GIT_SUFFIX), StringComparison.OrdinalIgnoreCase))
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
