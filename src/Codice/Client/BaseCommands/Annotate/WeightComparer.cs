/*
 * Orders annotate nodes by ascending weight looked up in a shared dictionary, treating nodes
 * without an entry as weight 0.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Annotate
{
    class WeightComparer : IComparer<AnnotateNode>
    {
        public WeightComparer(Dictionary<AnnotateNode, int> weights)
        {
            // Only the reference is stored, so weights changed after construction are visible to
            // later comparisons.
            mWeights = weights;
        }

        public int Compare(AnnotateNode x, AnnotateNode y)
        {
            int weigthX;
            if (!mWeights.TryGetValue(x, out weigthX))
                weigthX = 0;

            int weightY;
            if (!mWeights.TryGetValue(y, out weightY))
                weightY = 0;

            if (weigthX == weightY)
                return 0;

            return weigthX < weightY ? -1 : 1;
        }

        Dictionary<AnnotateNode, int> mWeights;
    }
}
