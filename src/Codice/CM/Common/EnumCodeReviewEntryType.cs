namespace Codice.CM.Common
{
    /// <summary>
    /// How an entry of a reviewed diff compares between its two sides.
    /// </summary>
    public enum EnumCodeReviewEntryType : byte
    {
        Equals = 0,
        Different = 1,
        OnlyLeft = 2,
        OnlyRight = 3
    }
}
