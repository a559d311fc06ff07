/*
 * Declares one call that records an integer file-system protection value for an untyped item id
 * within a mount.
 */
using Codice.CM.Common.Mount;

using System;

namespace Codice.CM.Common.Checkin.Partial.DifferencesApplier
{
    public interface IUpdateCiDataFsProtection
    {
        void Update(MountPointId mountId, Object itemId, int fsProtection);
    }
}
