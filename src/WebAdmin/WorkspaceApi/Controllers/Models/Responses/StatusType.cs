/*
 * Flags for workspace item status; every member but None is a single distinct bit, so values
 * combine with bitwise OR. For example, Controlled | Changed is 0x30 and serializes as both
 * camelCase names, separated by a comma.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkspaceApi.Controllers.Models.Responses
{
    [Flags]
    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum StatusType
    {
        None = 0,
        Private = 1,
        Ignored = 2,
        Added = 4,
        CheckedOut = 8,
        Changed = 0x10,
        Controlled = 0x20,
        Copied = 0x40,
        Replaced = 0x80,
        Moved = 0x100,
        UnchangedFile = 0x200,
        Branched = 0x400,
        Merged = 0x800
    }
}
