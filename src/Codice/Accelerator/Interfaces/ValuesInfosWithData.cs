/*
 * Groups a list of value infos with one data packet.
 */
using System.Collections.Generic;

using Codice.Accelerator.Common;
using Codice.CM.Common.Serialization;

namespace Codice.Accelerator.Interfaces
{
    public record ValuesInfosWithData {
        public List<ValueInfo> Values;
        public DataPacket Packet;
    }
}
