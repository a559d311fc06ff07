namespace Codice.InstallationInfo
{
    /// <summary>
    /// What a client's auto-discovery datagram asks the server. Only the version request is
    /// known; anything else is answered with NAK.
    /// </summary>
    public enum ClientRequest
    {
        UnknownCommand,
        Version
    }
}
