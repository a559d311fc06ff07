/*
 * Immutable record carrying an attribute target's type, id, name and a separate object id.
 */
using System;

namespace WebAdmin.WebApi.Models
{
    public record AttributeTargetInfo(AttributeTargetType Type, Int64 Id, String Name, Int64 ObjId);
}
