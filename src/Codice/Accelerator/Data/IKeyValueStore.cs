/*
 * Declares writes that save or delete key-value entries in an organization's namespace, with keys
 * and values passed as separate lists.
 */
using System;
using System.Collections.Generic;

using Codice.Accelerator.Common;

namespace Codice.Accelerator.Data
{
    public interface IKeyValueStore
    {
        void SaveKeyValues(uint orgId, uint namespaceId, List<UInt128> keys, List<ValueInfo> values);
        List<uint> DeleteKeyValues(uint orgId, uint namespaceId, List<UInt128> keys);
    }
}
