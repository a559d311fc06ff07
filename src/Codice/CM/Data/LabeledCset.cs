/*
 * Pairs a label id with a changeset id.
 */
using Codice.CM.Common;

namespace Codice.CM.Data
{
    public sealed class LabeledCset
    {
        public long LabelId;
        public long ChangesetId;
    }
}
