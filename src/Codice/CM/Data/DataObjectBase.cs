/*
 * Base fields for stored data objects; the constructor starts both ids at -1 and the GUID at
 * Guid.Empty.
 */
using System;

using Codice.CM.Common;

namespace Codice.CM.Data
{
    public class DataObjectBase
    {
        public long ObjId;
        public Guid GUID;
        public long FIdReplicationLog;

        public DataObjectBase()
        {
            ObjId = -1;
            GUID = Guid.Empty;
            FIdReplicationLog = -1;
        }
    }
}
