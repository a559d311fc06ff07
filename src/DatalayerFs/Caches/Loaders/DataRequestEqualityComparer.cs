/*
 * Compares DataRequest values as dictionary or set keys: two requests are equal only when objId,
 * segment and type all match.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Data;

namespace DatalayerFs.Caches.Loaders
{
    class DataRequestEqualityComparer : IEqualityComparer<DataRequest>
    {
        static internal readonly DataRequestEqualityComparer Comparer = new DataRequestEqualityComparer();

        bool IEqualityComparer<DataRequest>.Equals(DataRequest dt1, DataRequest dt2)
        {
            if (dt1.objId != dt2.objId)
                return false;

            if (dt1.segment != dt2.segment)
                return false;

            if (dt1.type != dt2.type)
                return false;

            return true;
        }

        int IEqualityComparer<DataRequest>.GetHashCode(DataRequest obj)
        {
            // Hashing only objId is consistent with Equals because equal requests share objId;
            // requests that differ only in segment or type share a hash and are told apart by
            // Equals.
            return obj.objId.GetHashCode();
        }
    }
}
