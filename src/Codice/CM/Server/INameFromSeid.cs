using Codice.CM.Common;

namespace Codice.CM.Server
{
    /// <summary>
    /// Resolves the user or group name of a SEID.
    /// </summary>
    public interface INameFromSeid
    {
        string GetNameFromSeid(SEID seid);
    }
}
