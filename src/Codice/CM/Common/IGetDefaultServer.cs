namespace Codice.CM.Common
{
    /// <summary>
    /// Defines an interface to retrieve a server from data and configuration.
    /// </summary>
    /// <remarks>
    /// The first server in the list is returned if this object has no
    /// information about what server to return.
    /// </remarks>
    public interface IGetDefaultServer
    {
        /// <summary>
        /// Return the default server.
        /// </summary>
        string GetDefaultServer();
    }
}
