namespace Codice.CM.Client.Differences.Graphic
{
    /// <summary>
    /// A removed block counts as moved when an added block holds at least MinLines of it and no
    /// more than MaxChangesPerUnit of its lines differ.
    /// </summary>
    public class MovedDetectionOptionsInfo
    {
        public int MinLines { get; set; }
        public double MaxChangesPerUnit { get; set; }

        public MovedDetectionOptionsInfo()
        {
            MinLines = 2;
            MaxChangesPerUnit = 0.2;
        }
    }
}
