/*
 * Two directions, Forward 0 and Backward 1; Next, Previous and Backwards are aliases with those
 * same values.
 */
namespace Codice.CM.Common
{
    [CompatibilityGuidAttribute("8802d90a-67ea-4798-b38e-d7cda54d2339")]
    public enum EnumQueryDirection
    {
        Forward = 0,
        Backward = 1,
        Next = Forward,
        Previous = Backward,
        Backwards = Backward
    }
}
