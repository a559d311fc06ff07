/*
 * Reports whether the head revision differs from a reference revision by comparing ids, and treats
 * a null or enNone reference as unchanged.
 */
namespace Codice.CM.Common.Checkin.Partial.ConflictCheckers
{
    internal static class RevisionChecker
    {
        internal static bool IsChanged(
            RevisionInfo headRev, RevisionInfo rev)
        {
            if (rev == null || rev.Type == EnumRevisionType.enNone)
                return false;

            return !headRev.Id.Equals(rev.Id);
        }
    }
}
