/*
 * Declares two calls that add a filtered change per mount: one keyed by a long item id, the other
 * by a Guid xlink id.
 */
using System;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial.SameData
{
    public interface ISameDataInfoFiller<T> where T : ChangedNode
    {
        void AddFilteredChange(
            MountPointId mountId, long itemId, T chgNode);
        void AddFilteredXlinkChange(
            MountPointId mountId, Guid xlinkId, T chgNode);
    }
}
