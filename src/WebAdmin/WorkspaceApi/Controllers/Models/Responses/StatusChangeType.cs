/*
 * Flags for the change states of a workspace item, combined with bitwise OR. For example, Added |
 * Moved is 0x202 and serializes as the two camelCase names joined by a comma.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkspaceApi.Controllers.Models.Responses
{
    [Flags]
    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum StatusChangeType
    {
        None = 0,
        Private = 1,
        Added = 2,
        Deleted = 4,
        LocallyDeleted = 8,
        Changed = 0x10,
        CheckedOut = 0x20,
        Copied = 0x40,
        Replaced = 0x80,
        Moved = 0x200,
        Ignored = 0x400
    }
}
