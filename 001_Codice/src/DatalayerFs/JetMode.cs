namespace DatalayerFs
{
    /// <summary>
    /// How the data files are opened: Standard maps a file for each access, HighPerformance keeps
    /// it mapped, MultiInstance shares the folder with other server instances through lock files.
    /// </summary>
    public enum JetMode
    {
        Standard,
        HighPerformance,
        MultiInstance
    }
}
