/*
 * Declares a rule for deciding whether two names count as the same.
 */
namespace Codice.CM.Common.Tree
{
    public interface INameComparer
    {
        bool IsSameName(string nameA, string nameB);
    }
}
