/*
 * Byte-backed item kinds numbered from 1, so default(DataType) is 0 and matches no member; values
 * serialize by member name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace WebAdmin.WorkspaceApi.Controllers.Models.Responses
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum DataType : byte
    {
        Dir = 0x01,
        BinaryFile = 0x02,
        Symlink = 0x03,
        TextFile = 0x04
    }
}
