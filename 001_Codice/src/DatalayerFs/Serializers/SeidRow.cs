using System;

using Codice.CM.Common;

namespace DatalayerFs.Serializers
{
    internal struct SeidRow
    {
        internal int Seid { get; private set; }
        internal SEID Data { get; private set; }
        internal DateTime Time { get; private set; }

        /// <summary>
        /// CreateNew stamps the row with the local current time. Use CreateFrom to keep a time that
        /// is already known.
        /// </summary>
        internal static SeidRow CreateNew(int seid, SEID data)
        {
            SeidRow result = new SeidRow();

            result.Seid = seid;
            result.Data = data;
            result.Time = DateTime.Now;

            return result;
        }

        internal static SeidRow CreateFrom(int seid, SEID data, DateTime time)
        {
            SeidRow result = new SeidRow();

            result.Seid = seid;
            result.Data = data;
            result.Time = time;

            return result;
        }
    }
}
