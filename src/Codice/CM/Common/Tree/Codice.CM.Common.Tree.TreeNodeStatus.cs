/*
 * Lists the states a tree node can be in, stored in one byte.
 */
namespace Codice.CM.Common.Tree
{
    public enum TreeNodeStatus : byte
    {
        Normal,
        Added,
        Deleted,
        MovedSrc,
        MovedDst,
        Copied
    }
}
