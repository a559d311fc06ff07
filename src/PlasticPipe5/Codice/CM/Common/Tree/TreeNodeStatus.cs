/*
 * Status of a tree node stored in a byte; Normal is zero.
 */
namespace PlasticPipe5.Codice.CM.Common.Tree
{
    public enum TreeNodeStatus : byte
    {
        Normal = 0,
        Added = 1,
        Deleted = 2,
        MovedSrc = 3,
        MovedDst = 4,
        Copied = 5
    }
}
