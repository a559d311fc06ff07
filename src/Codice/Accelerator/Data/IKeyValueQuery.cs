/*
 * Declares reads of a namespace's key-value entries and a way to reserve a count of value ids,
 * each scoped by organization and namespace id.
 */
using System;
using System.Collections.Generic;

using Codice.Accelerator.Common;

namespace Codice.Accelerator.Data
{
    public interface IKeyValueQuery
    {
        List<ValueInfo> GetKeyValues(uint orgId, uint namespaceId, List<UInt128> keys);
        List<uint> GetNextValueIds(uint orgId, uint namespaceId, uint count);
    }
}
