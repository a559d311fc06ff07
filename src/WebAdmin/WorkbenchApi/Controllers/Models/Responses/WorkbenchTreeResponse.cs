/*
 * JSON form of a workbench tree: a single root TreeEntry whose Children nest recursively. Each
 * entry holds a name, revision, size, hash, type, optional UTC timestamp and owner. Each nested
 * type repeats the camel-case attribute because the outer class's attribute does not reach it.
 */
using System;
using System.Collections.Generic;
using Codice.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkbenchApi.Controllers.Models.Responses
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class WorkbenchTreeResponse
    {
        public TreeEntry Tree { get; set; }

        [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
        public class TreeEntry
        {
            public string Name { get; set; }
            public Guid Revision { get; set; }
            public long Size { get; set; }
            public HashInfo Hash { get; set; }
            public DataType Type { get; set; }
            public DateTime? UtcTimeStamp { get; set; }
            public string Owner { get; set; }
            public List<TreeEntry> Children { get; set; }
        }

        [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
        public class HashInfo
        {
            /// <summary>
            /// No converter is set here, so Algorithm serializes as its numeric value.
            /// </summary>
            public HashAlgorithmType Algorithm { get; set; }
            public string Value { get; set; }
        }

        /// <summary>
        /// Values are written by name, for example "BinaryFile" rather than 2; the converter has no
        /// naming strategy, so names keep their casing.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum DataType : byte
        {
            Dir = 1,
            BinaryFile = 2,
            Symlink = 3,
            TextFile = 4
        }
    }
}
