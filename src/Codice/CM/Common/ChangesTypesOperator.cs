/*
 * Bitmask helpers for the ChangeTypes flags enum. ChangeTypesOperator tests, intersects and clears
 * flag sets using plain AND and NOT. ChangeTypesClassifier groups flags into named masks and
 * decides category membership with ContainsAny. In the modified, added and moved checks, any
 * deleted flag wins and excludes the set. The modified check also rejects Copied, and the
 * locally-moved check excludes only LocallyDeleted.
 */
namespace Codice.CM.Common
{
    /// <summary>
    /// Gets a set of operator to manage change types.
    /// </summary>
    public static class ChangeTypesOperator
    {
        public static bool IsEmpty(ChangeTypes types)
        {
            return types == ChangeTypes.None;
        }

        public static bool AreEquals(ChangeTypes types, ChangeTypes matchTo)
        {
            return types == matchTo;
        }

        public static bool AreAllSet(ChangeTypes types, ChangeTypes matchTo)
        {
            // True only when every bit of matchTo is present in types; with matchTo None it is
            // always true.
            return ((types & matchTo) == matchTo);
        }

        public static bool ContainsAny(this ChangeTypes types, ChangeTypes matchTo)
        {
            // Declared as an extension method, so it can also be called as
            // types.ContainsAny(mask); with matchTo None it is always false.
            return ((types & matchTo) != ChangeTypes.None);
        }

        public static bool ContainsOther(ChangeTypes types, ChangeTypes matchTo)
        {            
            // True when types has any bit outside matchTo, e.g. Changed|Moved against Changed
            // gives true, Changed against Changed gives false.
            return (types & ~matchTo) != ChangeTypes.None;
        }

        public static ChangeTypes GetCommon(ChangeTypes types1, ChangeTypes types2)
        {
            return (types1 & types2);
        }

        public static ChangeTypes RemoveTypes(ChangeTypes types, ChangeTypes typesToRemove)
        {
            return types & ~typesToRemove;
        }
    }

    public class ChangeTypesClassifier
    {
        public const ChangeTypes MOVED_TYPES = 
            ChangeTypes.LocallyMoved | ChangeTypes.Moved;

        public const ChangeTypes DELETED_TYPES = 
            ChangeTypes.Deleted | ChangeTypes.LocallyDeleted;

        public const ChangeTypes MODIFIED_TYPES = 
            ChangeTypes.Changed | ChangeTypes.CheckedOut;

        public const ChangeTypes ADDED_TYPES =
            ChangeTypes.Private | ChangeTypes.Added;            

        public const ChangeTypes LOCAL_TYPES = 
            ChangeTypes.Private | ChangeTypes.LocallyDeleted |
            ChangeTypes.Changed | ChangeTypes.LocallyMoved | ChangeTypes.Ignored;

        public const ChangeTypes CONTROLLED_TYPES =
            ChangeTypes.Added | ChangeTypes.Deleted | ChangeTypes.CheckedOut |
            ChangeTypes.Copied | ChangeTypes.Replaced | ChangeTypes.Moved;

        public const ChangeTypes MODIFIED_CATEGORY_TYPES =
            ChangeTypes.Changed | ChangeTypes.CheckedOut | ChangeTypes.Replaced;

        public const ChangeTypes ADDED_CATEGORY_TYPES =
           ChangeTypes.Private | ChangeTypes.Added | ChangeTypes.Copied | ChangeTypes.Ignored;

        public const ChangeTypes DELETED_CATEGORY_TYPES =
            ChangeTypes.Deleted | ChangeTypes.LocallyDeleted;

        public const ChangeTypes MOVED_CATEGORY_TYPES =
           ChangeTypes.LocallyMoved | ChangeTypes.Moved;

        public static bool IsInModifiedCategory(ChangeTypes types)
        {
            // Needs at least one of Changed, CheckedOut or Replaced, then rejects copies and
            // deletions, e.g. Changed|Copied and Changed|Deleted both return false.
            if (!ChangeTypesOperator.ContainsAny(
                types, MODIFIED_CATEGORY_TYPES))
            {
                return false;
            }

            if (ChangeTypesOperator.ContainsAny(types, ChangeTypes.Copied))
            {
                return false;
            }

            return !ChangeTypesOperator.ContainsAny(
                types, DELETED_CATEGORY_TYPES);
        }

        public static bool IsInAddedCategory(ChangeTypes types)
        {
            if (!ChangeTypesOperator.ContainsAny(
                types, ADDED_CATEGORY_TYPES))
            {
                return false;
            }

            // Deletion takes priority over addition, e.g. Added|Deleted returns false while
            // Private alone returns true.
            return !ChangeTypesOperator.ContainsAny(
                types, DELETED_CATEGORY_TYPES);
        }

        public static bool IsInDeletedCategory(ChangeTypes types)
        {
            return ChangeTypesOperator.ContainsAny(
                types, DELETED_CATEGORY_TYPES);
        }

        public static bool IsInMovedCategory(ChangeTypes types)
        {
            if (!ChangeTypesOperator.ContainsAny(types, MOVED_CATEGORY_TYPES))
            {
                return false;
            }

            // A move combined with any deleted flag is not treated as a move, e.g.
            // Moved|LocallyDeleted returns false.
            return !ChangeTypesOperator.ContainsAny(
                types, DELETED_CATEGORY_TYPES);
        }

        public static bool IsInLocallyMovedCategory(ChangeTypes types)
        {
            if (!ChangeTypesOperator.ContainsAny(types, ChangeTypes.LocallyMoved))
            {
                return false;
            }

            // Only LocallyDeleted excludes here, so LocallyMoved|Deleted still returns true.
            return !ChangeTypesOperator.ContainsAny(types, ChangeTypes.LocallyDeleted);
        }
    }
}
