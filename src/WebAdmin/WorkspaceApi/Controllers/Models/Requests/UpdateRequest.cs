/*
 * Binds items to update with IgnoreCase and Recursive flags, plus a resolution choice per
 * conflicting path.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkspaceApi.Controllers.Models.Requests
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class UpdateRequest
    {
        public bool IgnoreCase;
        public bool Recursive;
        public List<string> Items;
        public List<FileConflict> FileConflicts;

        public class FileConflict
        {
            public string Path;
            public ResolutionType? Resolution;

            /// <summary>
            /// The converter writes and reads the values as camel-cased strings, "keepSource" and
            /// "keepDestination"; as Resolution is nullable, an omitted choice stays null.
            /// </summary>
            [JsonConverter(
                typeof(StringEnumConverter),
                typeof(CamelCaseNamingStrategy))]
            public enum ResolutionType
            {
                KeepSource,
                KeepDestination
            }
        }
    }
}
