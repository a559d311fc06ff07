using Codice.CM.Client.Differences.Graphic;

namespace XDiffGui
{
    /// <summary>
    /// The colors each side of a diff or merge is painted with when none is configured.
    /// </summary>
    public static class DiffMergeDefaultColors
    {
        public static readonly ArgbColor DEFAULT_BASE_COLOR = new ArgbColor(255, 89, 89);
        public static readonly ArgbColor DEFAULT_SOURCE_COLOR = new ArgbColor(102, 186, 102);
    }
}
