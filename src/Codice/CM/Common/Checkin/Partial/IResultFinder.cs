/*
 * Declares per-item result stores in two families. One is keyed by long ids and holds revisions
 * and integer protection values. The other is keyed by Guid and holds xlink revisions, xlinks and
 * their protection values. Each kind pairs a Try-get with an Update, and only the long-keyed kinds
 * also offer Contains and Remove.
 */
using System;

using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial
{
    public interface IResultFinder
    {
        bool ContainsRevisionForItem(long itemId);

        bool TryGetResultRevision(long itemId, out RevisionInfo rev);

        void UpdateResultRevision(long itemId, RevisionInfo rev);

        void RemoveResultRevision(long itemId);

        bool ContainsFsProtectionForItem(long itemId);

        bool TryGetResultFsProtection(long itemId, out int fsProtection);

        void UpdateResultFsProtection(long itemId, int fsProtection);

        void RemoveResultFsProtection(long itemId);

        void UpdateXlinkResultRevision(Guid itemId, RevisionInfo rev);

        bool TryGetXlinkResultRevision(Guid itemId, out RevisionInfo rev);

        bool TryGetResultXlink(Guid itemId, out Xlink xlink);

        void UpdateXlinkResult(Guid itemId, Xlink xlink);

        bool TryGetXlinkResultFsProtection(Guid itemId, out int fsProtection);

        void UpdateXlinkResultFsProtection(Guid itemId, int fsProtection);
    }
}
