/*
 * Describes a merge link between a source revision and a destination revision.
 */
namespace Codice.CM.Data
{
    public sealed class RevisionMergeData
    {
        public long SourceRevisionId;
        public long DestinationRevisionId;
        public short Type;
        public long DestinationChangesetId;
        public long LinkRealizationId;
    }
}
