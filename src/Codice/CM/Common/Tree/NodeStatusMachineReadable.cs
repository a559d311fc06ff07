/*
 * Turns a changed node's status into a short code for machine-readable output.
 */
namespace Codice.CM.Common.Tree
{
    public static class NodeStatusMachineReadable
    {
        public static string GetReadableStatus(ChangedNode chNode)
        {
            switch (chNode.Status)
            {
                case TreeNodeStatus.Added:
                    return "AD";
                // Copied and Normal both map to "CH", and both move sides map to "MV". Any other
                // status yields "N/A".
                case TreeNodeStatus.Copied:
                    return "CH";
                case TreeNodeStatus.Normal:
                    return "CH";
                case TreeNodeStatus.Deleted:
                    return "DE";
                case TreeNodeStatus.MovedSrc:
                    return "MV";
                case TreeNodeStatus.MovedDst:
                    return "MV";
                default:
                    return "N/A";
            }
        }
    }
}
