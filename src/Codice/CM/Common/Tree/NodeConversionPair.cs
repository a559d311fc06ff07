/*
 * Immutable pair of a node and the node produced from it by a conversion, which may be of another
 * type.
 */
namespace Codice.CM.Common.Tree
{
    public struct NodeConversionPair<T, U>
    {
        public readonly T SourceNode;
        public readonly U ResultNode;

        public NodeConversionPair(T sourceNode, U resultNode)
        {
            SourceNode = sourceNode;
            ResultNode = resultNode;
        }
    }
}
