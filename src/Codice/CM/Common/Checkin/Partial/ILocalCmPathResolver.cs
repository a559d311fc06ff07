/*
 * Declares one lookup from a mount id and an untyped item id to a path string.
 */
using Codice.CM.Common.Mount;

namespace Codice.CM.Common.Checkin.Partial
{

    public interface ILocalCmPathResolver
    {
        string GetItemCmPath(MountPointId mountId, object itemId);
    }
}
