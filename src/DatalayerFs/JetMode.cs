namespace DatalayerFs
{
    /// <summary>
    /// How the data files are opened: Standard maps a file for each access, HighPerformance keeps
    /// it mapped, MultiInstance shares the folder with other server instances through lock files.
    /// SingleInstance (the accelerator's name for a folder no other instance uses) is Standard.
    /// </summary>
    public enum JetMode
    {
        Standard,
        HighPerformance,
        MultiInstance,
        SingleInstance = Standard
    }
}
