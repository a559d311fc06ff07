/*
 * Filled by NameReader.Read; Names[i] starts at byte offset Offsets[i].
 */
using System.Collections.Generic;

namespace DatalayerFs.Serializers.Names
{
    public class NamesData
    {
        public List<string> Names = new List<string>();
        public List<long> Offsets = new List<long>();
    }
}
