/*
 * Declares key-value service operations addressed by organization and namespace names plus a user
 * identity. They cover reading values by key, fetching or storing value data in packets, reserving
 * new value ids, setting or deleting keys, and combined calls that store keys with sizes, hashes
 * and data or return values with their data.
 */
using System;
using System.Collections.Generic;

using Codice.Accelerator.Common;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace Codice.Accelerator.Interfaces
{
    public interface IKeyValueHandler
    {
        List<ValueInfo> GetKeyValues(
            string organization,
            string namespaceName,
            List<UInt128> keys,
            SEID user);

        /// <summary>
        /// Value ids and segments arrive as separate lists; the cloud blob query pairs such lists
        /// by index.
        /// </summary>
        DataPacket GetValuesData(
            string organization,
            string namespaceName,
            List<uint> ids,
            List<ulong> segments,
            SEID user);

        /// <summary>
        /// Count is an int here, while the data-layer id reservations take a uint.
        /// </summary>
        List<uint> GetNewValueIds(
            string organization,
            string namespaceName,
            int count,
            SEID user);

        void SetValuesData(
            string organization,
            string namespaceName,
            DataPacket packet,
            SEID user);

        void SetKeyValues(
            string organization,
            string namespaceName,
            List<UInt128> keys,
            List<ValueInfo> values,
            SEID user);

        void DeleteKeys(
            string organization,
            string namespaceName,
            List<UInt128> keys,
            SEID user);

        /// <summary>
        /// Keys, sizes and hashes are separate lists sent alongside a single data packet.
        /// </summary>
        void SetKeyValuesWithData(
            string organization,
            string namespaceName,
            List<UInt128> keys,
            List<int> sizes,
            List<ulong> hashes,
            DataPacket packet,
            SEID user);

        ValuesInfosWithData GetKeyValuesWithData(
            string organization,
            string namespaceName,
            List<UInt128> keys,
            SEID user);
    }
}
