/*
 * Immutable record for one failed batch item; Id is nullable, so a failure can be reported without
 * one.
 */
using System;

namespace WebAdmin.WebApi.Models
{
    public record BatchFailure(Int64? Id, String Name, Int32 StatusCode, String ErrorMessage);
}
