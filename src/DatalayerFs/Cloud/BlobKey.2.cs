using System;

namespace DatalayerFs.Cloud;

internal static class BlobKey
{
    /// <summary>
    /// Reads the "rev id" from the last part of a blob's full name. That part has the form
    /// "&lt;revision number&gt;_&lt;segment&gt;".
    /// </summary>
    internal static bool TryParseRevIdFromFullName(ReadOnlySpan<char> fullName, out int revId, out ulong segment)
    {
        var lastSepIndex = fullName.LastIndexOf('/');

        // A name with no slash, or one ending in a slash, has no last part to parse; both outputs
        // are zeroed before returning false.
        if (lastSepIndex == -1 || lastSepIndex == fullName.Length - 1)
        {
            revId = 0;
            segment = 0;
            return false;
        }

        var name = fullName[(lastSepIndex + 1)..];

        // The first underscore splits the parts, so "12_3_4" fails because "3_4" is not a number.
        var revSepIndex = name.IndexOf('_');

        if (revSepIndex == -1)
        {
            revId = 0;
            segment = 0;
            return false;
        }

        var revNumber = name[..revSepIndex];

        if (int.TryParse(revNumber, out revId))
        {
            if (ulong.TryParse(name[(revSepIndex + 1)..], out segment))
            {
                return true;
            }
        }

        // Any parse failure resets revId, so callers never see a partly parsed value.
        revId = 0;
        segment = 0;
        return false;
    }
}
