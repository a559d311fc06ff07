/*
 * Decides whether two git repository URLs name the same repository by reducing each one to a host
 * and a path and comparing both case-insensitively. Split removes the scheme and then the user
 * info, cuts at the first ':' or '/', and drops a leading default port plus a trailing '/' and
 * '.git'. Identical strings match at once, and a null or empty input never matches.
 */
using System;

namespace WebAdmin.WorkbenchApi.Controllers
{
    internal static class IsSameGitRepository
    {
        // Equivalent VCS URL identities must pass the same allow checks: scheme prefix,
        // userinfo (cloud urls like https://org@host/org/repo) and the implicit default
        // ports of each scheme (:443 for https, :22 for ssh) are not part of the identity.
        const string SCHEME_SEPARATOR = "://";
        const string GIT_SUFFIX = ".git";

        const string HTTPS_PORT = "443";
        const string HTTP_PORT = "80";
        const string SSH_PORT = "22";

        internal static bool Check(string gitRepository, string otherGitRepository)
        {
            if (string.IsNullOrEmpty(gitRepository) || string.IsNullOrEmpty(otherGitRepository))
                return false;

            if (string.Equals(gitRepository, otherGitRepository, StringComparison.OrdinalIgnoreCase))
                return true;

            Split(gitRepository, out ReadOnlySpan<char> originUrlHost, out ReadOnlySpan<char> originUrlPath);
            Split(otherGitRepository, out ReadOnlySpan<char> baseUrlHost, out ReadOnlySpan<char> baseUrlPath);

            return originUrlHost.Equals(baseUrlHost, StringComparison.OrdinalIgnoreCase)
                && originUrlPath.Equals(baseUrlPath, StringComparison.OrdinalIgnoreCase);
        }

        static void Split(
            string gitRepository,
            out ReadOnlySpan<char> host,
            out ReadOnlySpan<char> path)
        {
            ReadOnlySpan<char> url = RemoveUserInfo(RemoveScheme(gitRepository.Trim().AsSpan()));

            // The first ':' or '/' ends the host. After ':' the next text is either a port or, in
            // the scp-like ssh form, the start of the path.
            int separatorIndex = url.IndexOfAny(':', '/');
            if (separatorIndex == -1)
            {
                host = url;
                path = ReadOnlySpan<char>.Empty;
                return;
            }

            host = url.Slice(0, separatorIndex);
            path = url.Slice(separatorIndex + 1);

            // Only after ':' can the first segment be a port; after '/' a numeric segment such as
            // 443 stays part of the path.
            if (url[separatorIndex] == ':')
                path = RemoveDefaultPort(path);

            // TrimEnd runs before the suffix check, so repo.git/ also becomes repo.
            path = RemoveGitSuffix(path.TrimEnd('/'));
        }

        static ReadOnlySpan<char> RemoveScheme(ReadOnlySpan<char> gitRepository)
        {
            int schemeIndex = gitRepository.IndexOf(SCHEME_SEPARATOR, StringComparison.Ordinal);
            if (schemeIndex == -1)
                return gitRepository;

            // Everything up to and including the first :// is dropped, whatever the scheme.
            return gitRepository.Slice(schemeIndex + SCHEME_SEPARATOR.Length);
        }

        static ReadOnlySpan<char> RemoveUserInfo(ReadOnlySpan<char> gitRepository)
        {
            int userInfoIndex = gitRepository.IndexOf('@');
            if (userInfoIndex == -1)
                return gitRepository;

            // an @ after the first / belongs to the path
            int firstSeparator = gitRepository.IndexOf('/');
            if (firstSeparator != -1 && firstSeparator < userInfoIndex)
                return gitRepository;

            // Example: org@host/org/repo becomes host/org/repo, while host/a@b keeps its @ in the
            // path.
            return gitRepository.Slice(userInfoIndex + 1);
        }

        static ReadOnlySpan<char> RemoveDefaultPort(ReadOnlySpan<char> path)
        {
            int portSeparator = path.IndexOf('/');
            ReadOnlySpan<char> firstSegment = portSeparator == -1 ?
                path : path.Slice(0, portSeparator);

            // Any of 443, 80 or 22 is dropped no matter which scheme was removed; other ports stay
            // as the first path segment.
            if (!IsDefaultPort(firstSegment))
                return path;

            return portSeparator == -1 ?
                ReadOnlySpan<char>.Empty : path.Slice(portSeparator + 1);
        }

        static bool IsDefaultPort(ReadOnlySpan<char> port)
        {
            return port.SequenceEqual(HTTPS_PORT)
                || port.SequenceEqual(HTTP_PORT)
                || port.SequenceEqual(SSH_PORT);
        }

        static ReadOnlySpan<char> RemoveGitSuffix(ReadOnlySpan<char> path)
        {
            if (!path.EndsWith(GIT_SUFFIX, StringComparison.OrdinalIgnoreCase))
                return path;

            return path.Slice(0, path.Length - GIT_SUFFIX.Length);
        }
    }
}
