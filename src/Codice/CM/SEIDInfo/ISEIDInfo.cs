namespace Codice.CM.SEIDInfo
{
    /// <summary>
    /// Maps a user or group name of the host system to its id (a SID on Windows, a uid or gid
    /// on Unix). Null or empty when the system doesn't know the name.
    /// </summary>
    public interface ISEIDInfo
    {
        string GetUserIDFromName(string name);
        string GetGroupIDFromName(string name);
    }
}
