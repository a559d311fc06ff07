/*
 * Orders mount points by their mount path text alone, using whichever StringComparer the caller
 * passes, for example ordinal or case-insensitive.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Mount
{
    public class MountPointCmPathComparer : IComparer<MountPointWithPath>
    {
        public MountPointCmPathComparer(StringComparer pathComparer)
        {
            mPathComparer = pathComparer;
        }

        public int Compare(MountPointWithPath x, MountPointWithPath y)
        {
            return mPathComparer.Compare(x.MountPath, y.MountPath);
        }

        readonly StringComparer mPathComparer;
    }
}
