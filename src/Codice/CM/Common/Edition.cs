namespace Codice.CM.Common
{
    /// <summary>
    /// Product edition.
    /// </summary>
    public enum Edition : int
    {
        /// <summary>
        /// Enterprise is 0 and Team is 1; the numeric values are part of the contract.
        /// </summary>
        Enterprise = 0,
        Team = 1,
        Cloud = 2,
        Dvcs = 3
    }
}
