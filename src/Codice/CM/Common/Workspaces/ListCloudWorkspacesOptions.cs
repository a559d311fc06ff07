/*
 * Listing flags: None 0, or OnlySharedWithMe in bit 0 (0x01).
 */
using System;

namespace Codice.CM.Common.Workspaces
{
    [Flags]
    [CompatibilityGuid("71c44770-1634-42e3-a037-946c58ccb582")]
    public enum ListCloudWorkspacesOptions : byte
    {
        None = 0x00,
        OnlySharedWithMe = 0x01
    }
}
