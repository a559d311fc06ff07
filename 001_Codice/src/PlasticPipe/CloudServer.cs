namespace PlasticPipe
{
    /// <summary>
    /// Server names that stand for the cloud server itself.
    /// </summary>
    public static class CloudServer
    {
        public static readonly string[] Aliases = { "cloud", "unity" };
    }
}
