/*
 * Immutable record naming an attribute target by name, id and type.
 */
using System;

namespace WebAdmin.WebApi.Models
{
    public record AttributeTargetModel(String Name, Int64 Id, AttributeTargetType Type);
}
