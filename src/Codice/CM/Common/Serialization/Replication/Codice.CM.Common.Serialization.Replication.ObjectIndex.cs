/*
 * Gives each replicated object group a fixed position from 0 to 15 with no gaps, so the sixteen
 * values can index an array directly.
 */
namespace Codice.CM.Common.Serialization.Replication
{
    public enum ObjectIndex
    {
        TreeNodes = 0,
        Branches = 1,
        Items = 2,
        Labels = 3,
        Links = 4,
        LinkReals = 5,
        RevisionMerges = 6,
        Changesets = 7,
        MoveReals = 8,
        Attributes = 9,
        AttributeReals = 10,
        Reviews = 11,
        ReviewComments = 12,
        ACLs = 13,
        SEIDs = 14,
        ReplicatedObjects = 15
    }
}
