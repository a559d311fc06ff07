/*
 * Kinds of element difference: added, removed, replaced, or equal.
 */
namespace Codice.CM.Client.Differences
{
    public enum DifferenceType
    {
        Added,
        Removed,
        Replaced,
        Equal
    }
}
