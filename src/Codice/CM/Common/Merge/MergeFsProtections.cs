namespace Codice.CM.Common.Merge
{
    /// <summary>
    /// Class containing methods to work with merge operations that involve filesystem protections.
    /// </summary>
    public static class MergeFsProtections
    {
        /// <summary>
        /// Merges the filesystem protections of a base, source and destination items.
        /// </summary>
        /// <param name="baseItemFsProtection">Filesystem protection of the base item.</param>
        /// <param name="srcItemFsProtection">Filesystem protection of the source item.</param>
        /// <param name="dstItemFsProtection">Filesystem protection of the destination item.</param>
        /// <returns>The merged filesystem protection.</returns>
        public static int Merge(
            int baseItemFsProtection,
            int srcItemFsProtection,
            int dstItemFsProtection)
        {
            // 1. If the source and the destination perform the same change, we don't need to merge
            if (srcItemFsProtection == dstItemFsProtection)
                return dstItemFsProtection;

            // The second and third terms reduce to src & ~base and dst & ~base. A bit survives
            // when both sides set it, or when one side sets it and the base did not. A base bit
            // cleared by either side is cleared.
            return (srcItemFsProtection & dstItemFsProtection) // General base
                  | (srcItemFsProtection & ~(baseItemFsProtection & srcItemFsProtection)) // Changes in source
                  | (dstItemFsProtection & ~(baseItemFsProtection & dstItemFsProtection)); // Changes in destination
        }
    }
}
