/*
 * Orders SizeBufferPool instances by ascending buffer length for the sorted listings in
 * FlexibleBufferPool.GetConfig and GetStats.
 */
using System;
using System.Collections.Generic;

using Codice.LogWrapper;

namespace Codice.Utils.Buffers
{
    public class SizeBufferPoolSizeSorter : IComparer<SizeBufferPool>
    {
        public int Compare(SizeBufferPool x, SizeBufferPool y)
        {
            return x.Size.CompareTo(y.Size);
        }

        public static readonly SizeBufferPoolSizeSorter Default = new SizeBufferPoolSizeSorter();
    }
}
