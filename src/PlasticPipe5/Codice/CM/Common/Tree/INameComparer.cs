/*
 * One method deciding whether two names count as the same name.
 */
namespace PlasticPipe5.Codice.CM.Common.Tree
{
    public interface INameComparer
    {
        bool IsSameName(string nameA, string nameB);
    }
}
