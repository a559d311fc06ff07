namespace PlasticPipe.Client
{
    /// <summary>
    /// Holds only a shared constant; it has no instance members.
    /// </summary>
    public sealed class DefaultSocketConnectionTimeout
    {
        /// <summary>
        /// Default connection timeout in milliseconds.
        /// </summary>
        public const int Milliseconds = 3000; // 3 seconds
    }
}
