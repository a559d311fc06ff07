/*
 * Validates that a hex object id taken from git output is exactly 40 characters long and returns
 * it as a new byte array. Any other length throws a FormatException that names the command which
 * produced it.
 */
using System;

namespace Codice.CM.Server.CloudWorkspace.Git.Commands
{
    internal static class ReadGitHexSha
    {
        internal static byte[] From(ReadOnlySpan<byte> hexSha, string command)
        {
            if (hexSha.Length != HEX_SHA_LENGTH)
            {
                throw new FormatException(
                    $"{command} object id has {hexSha.Length} characters, "
                    + $"expected {HEX_SHA_LENGTH}");
            }

            // ToArray copies, so the result stays valid after the span's source memory is reused.
            return hexSha.ToArray();
        }

        const int HEX_SHA_LENGTH = 40;
    }
}
