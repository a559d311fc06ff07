/*
 * Holds the outcome of a migration from a foreign cloud as two sets of segment requests: those
 * that returned data and those that returned none.
 */
using System.Collections.Generic;

using Codice.CM.Data;

namespace DatalayerFs.Cloud
{
    class MigrateFromForeignCloudResult
    {
        internal HashSet<DataObjIdPlusSegment> RequestsThatReturnedData { get; init; }
        internal HashSet<DataObjIdPlusSegment> RequestsThatReturnedNoData { get; init; }

        /// <summary>
        /// Empty runs the constructor and then replaces both sets with zero-capacity ones through
        /// the init-only setters.
        /// </summary>
        internal static MigrateFromForeignCloudResult Empty()
        {
            return new MigrateFromForeignCloudResult
            {
                RequestsThatReturnedData = new HashSet<DataObjIdPlusSegment>(0),
                RequestsThatReturnedNoData = new HashSet<DataObjIdPlusSegment>(0)
            };
        }

        internal MigrateFromForeignCloudResult()
        {
            RequestsThatReturnedData = new HashSet<DataObjIdPlusSegment>();
            RequestsThatReturnedNoData = new HashSet<DataObjIdPlusSegment>();
        }
    }
}
