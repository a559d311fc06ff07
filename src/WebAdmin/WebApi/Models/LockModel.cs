/*
 * Immutable lock record naming holder and destination branches, with enums for lock ordering and
 * lock status.
 */
using System;

namespace WebAdmin.WebApi.Models
{
    public record LockModel(
        Guid Id,
        string Name,
        LockStatusModel Status,
        string HolderBranchName,
        long HolderBranchId,
        string DestinationBranchName,
        long DestinationBranchId,
        string Owner,
        DateTime Date,
        long ItemId);

    public enum LockOrder
    {
        Name,
        Date,
    }

    /// <summary>
    /// Unset status values read as Retained, the zero member.
    /// </summary>
    public enum LockStatusModel
    {
        Retained,
        Locked,
    }
}
