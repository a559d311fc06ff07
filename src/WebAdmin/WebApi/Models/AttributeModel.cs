using System;

namespace WebAdmin.WebApi.Models
{
    /// <summary>
    /// An attribute of a repository, with its owner resolved to a name.
    /// </summary>
    public record AttributeModel(
        long Id,
        string Name,
        string Owner,
        string Comment,
        string Guid,
        string RepId,
        DateTime Timestamp);
}
