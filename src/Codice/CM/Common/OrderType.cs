/*
 * Sort order: None 0, Asc 1, Desc 2 by implicit numbering.
 */
namespace Codice.CM.Common
{
    [CompatibilityGuidAttribute("a9309f20-9332-48b9-a539-4b60b67a9f8c")]
    public enum OrderType : byte
    {
        None = 0,
        Asc,
        Desc
    }
}
