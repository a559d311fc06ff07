/*
 * Carries a Unity project's id, editor version, encryption flag and root path as JSON with short
 * property names. A null id or version and a false flag are left out when writing, while the path
 * is always written.
 */
using System.Text.Json.Serialization;

namespace Codice.CM.Server.UnityProject
{
    public class UnityProjectInfo
    {
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonPropertyName("id")]
        public string ProjectId { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonPropertyName("version")]
        public string EditorVersion { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        [JsonPropertyName("encrypted")]
        public bool IsEncrypted { get; set; }

        [JsonPropertyName("path")]
        public required string RootPath { get; set; } = "/";
    }
}
