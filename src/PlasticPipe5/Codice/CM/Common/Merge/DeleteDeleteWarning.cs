/*
 * Pairs a source-side delete with a destination-side delete as one warning. Both diffs are set
 * once in the constructor and read through getter-only properties.
 */
using System;

using PlasticPipe5.Codice.CM.Common.Repository;

namespace PlasticPipe5.Codice.CM.Common.Merge
{
    [Serializable]
    public class DeleteDeleteWarning
    {
        /// <summary>
        /// Stores both arguments without a null check, so either property can return null.
        /// </summary>
        public DeleteDeleteWarning(
            DiffChanged srcDelete, DiffChanged dstDelete)
        {
            mSrcDiff = srcDelete;
            mDstDiff = dstDelete;
        }

        public DiffChanged SrcDelete { get { return mSrcDiff; } }
        public DiffChanged DstDelete { get { return mDstDiff; } }

        protected DiffChanged mSrcDiff;
        protected DiffChanged mDstDiff;
    }
}
