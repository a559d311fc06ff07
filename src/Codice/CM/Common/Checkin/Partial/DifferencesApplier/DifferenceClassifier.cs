/*
 * Maps a Difference to an OperationType by switching on its Status and then refining the added and
 * changed cases with checks on the difference itself. Added becomes Copied when there is revision
 * info with a positive item id. Changed becomes Replaced when a base is present, and otherwise
 * ChangedFsProtection when the protection flag is set. Any other status throws
 * NotSupportedException.
 */
using System;

using Codice.CM.Common.Merge;

namespace Codice.CM.Common.Checkin.Partial.DifferencesApplier
{
    /// <summary>
    /// Determines the <see cref="OperationType"/> type of a given <see cref="Difference"/>
    /// </summary>
    public static class DifferenceClassifier
    {
        public static OperationType GetOperationType(Difference diff)
        {
            switch (diff.Status)
            {
                case Difference.DiffNodeStatus.Added:
                    if (IsCopied(diff))
                        return OperationType.Copied;

                    return OperationType.Added;

                case Difference.DiffNodeStatus.Changed:

                    // The base check comes before the protection check, so a difference that has a
                    // base and also a protection change is classified as Replaced.
                    if (IsReplaced(diff))
                        return OperationType.Replaced;

                    if (IsChangedFsProtection(diff))
                        return OperationType.ChangedFsProtection;

                    return OperationType.Changed;

                case Difference.DiffNodeStatus.Deleted:
                    return OperationType.Deleted;

                case Difference.DiffNodeStatus.Moved:

                    return OperationType.Moved;

                default:
                    throw new NotSupportedException(string.Format(
                        "Difference type {0} is not supported", diff.Status));
            }
        }

        static bool IsCopied(Difference diff)
        {
            // Xlink differences are never classified as copies, whatever their item id.
            if (diff is DiffXlinkChanged)
                return false;

            // Without revision info there is no item id to test, so the difference counts as a
            // plain addition.
            if (diff.RevInfo == null)
                return false;

            // Whether if it's added or copied depends on the item id
            return diff.RevInfo.ItemId > 0;
        }

        static bool IsReplaced(Difference diff)
        {
            return diff.Base != null;
        }

        static bool IsChangedFsProtection(Difference diff)
        {
            return diff.IsItemFSProtectionChanged;
        }
    }
}
